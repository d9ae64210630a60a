/*
 * Holds stored user account records and the identity, role, permissions and expiry of a signed-in
 * session.
 */
using System;

class UserEntry
{
 public string username = "", password = "", role = "user", recoveryEmail = "", pendingRecoveryEmail = "", rememberVersion = ""; public bool enabled = true, onlineEnabled, deleted, recoveryDeferred; public string[] permissions; }
class UserSession { public bool mobile; public string username, role; public string[] permissions; public DateTime expires; }
