/*
 * Records parking payments, builds payment-aware parking replies and an accounting report,
 * summarises blocked-plate policy delivery, and holds shared helpers for JSON, request fields,
 * licence checks and protected secrets. A payment is checked against the current parking store
 * under parkingGate. It is written to disk as a new store copy, and only then swapped into memory;
 * the history log and backup are updated afterwards, outside the lock. Payments are read from two
 * maps: the store's payments, keyed by exit event id, and the read index's payments, keyed by
 * visit id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal partial class AppService : IDisposable
{
    private object RecordParkingPayment(Dictionary<string, object> body, UserSession user)
    {
        if (!CanRecordParkingPayment(user)) throw new UnauthorizedAccessException("Payment requires Parking monitor and Accounting permissions.");
        string visitId = S(body, "visitId");
        string exitEventId = S(body, "exitEventId");
        decimal amount;
        // NumberStyles.None accepts plain digits only, so "15000" parses but "15,000", "-5" and
        // "12.5" fail. With the > 0 check, the amount must be a positive whole number.
        if (!ParkingPaymentId(visitId) || !ParkingPaymentId(exitEventId) || !decimal.TryParse(S(body, "amount"), NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount <= 0)
            throw new Exception("Enter a valid parking payment.");
        ParkingPayment created;
        HistoryEntry entry;
        lock (parkingGate)
        {
            ParkingStore data = ParkingData();
            ParkingPayment existing;
            // A repeated request for an exit that is already paid returns the stored payment with
            // alreadyPaid true, provided the visit and amount still match, so a retry is not
            // recorded twice. Debt photo removal is repeated on this path as well.
            if (data.payments.TryGetValue(exitEventId, out existing))
            {
                if (existing.visitId != visitId) throw new Exception("This exit is no longer payable. Refresh and try again.");
                if (existing.amount != amount) throw new Exception("The amount due changed. Refresh and try again.");
                RemovePaidParkingDebtPhotos(visitId);
                return ParkingPaymentReply(existing, true);
            }
            ParkingReadIndex index = data.ReadIndex();
            ParkingEvent payableExit;
            index.events.TryGetValue(exitEventId, out payableExit);
            ParkingVisit payableVisit;
            index.visits.TryGetValue(visitId, out payableVisit);
            // The exit must still be payable for this visit and be its only payable exit, and the
            // visit must have no payment in the index.
            if (!ParkingPayableVisit(payableVisit, payableExit) || HasOtherPayableExit(data, payableVisit, payableExit) || index.payments.ContainsKey(visitId))
                throw new Exception("This exit is no longer payable. Refresh and try again.");
            // The submitted amount must equal the visit's current fee, so a fee that was
            // recalculated after the page loaded forces a refresh.
            if (payableVisit.amount != amount) throw new Exception("The amount due changed. Refresh and try again.");
            DateTimeOffset paidAt = DateTimeOffset.Now;
            created = new ParkingPayment {
                visitId = payableVisit.id, exitEventId = payableExit.id, plateKey = ParkingPlate(payableVisit.plate), exitTime = payableVisit.exit,
                amount = payableVisit.amount, paidAt = ParkingTime(paidAt.LocalDateTime), actor = user.username
            };
            // The payment goes into a copy that is written to disk before it replaces parking. If
            // the write throws, the in-memory store, the generation counter and the backup flag
            // stay unchanged.
            ParkingStore copy = data.CopyForPayment(); copy.payments.Add(created.exitEventId, created);
            ProtectedLocalFile.Write(ParkingPath, Json().Serialize(copy));
            parking = copy; parkingGeneration++; parkingBackupPending = true;
            RemovePaidParkingDebtPhotos(visitId);
            entry = new HistoryEntry {
                id = "parking-payment-" + created.exitEventId, time = paidAt.ToString("o"), actor = user.username, action = "Record parking payment",
                applicationOnly = true, camera = payableExit.camera, cameraId = payableExit.cameraId, plate = payableVisit.plate, status = "Completed", price = created.amount, currency = "IQD",
                after = new { visitId = created.visitId, exitEventId = created.exitEventId, paidAt = created.paidAt, amountDue = 0 }
            };
        }
        // History and backup run after the lock is released. If they fail, the saved payment is
        // not undone; a message is left in parkingError, which is set under the same lock.
        try { HistoryAppend(entry); BackupAfterHistory(entry); }
        catch (Exception) { lock (parkingGate) parkingError = "Payment saved. Activity log or backup could not be updated."; }
        return ParkingPaymentReply(created, false);
    }

    private object ParkingPaymentReply(ParkingPayment payment, bool alreadyPaid)
    {
        return new { payment = new { visitId = payment.visitId, exitEventId = payment.exitEventId, amount = payment.amount, paidAt = payment.paidAt, actor = payment.actor }, amountDue = 0, alreadyPaid = alreadyPaid };
    }

    private object ParkingEventReply(ParkingStore data, ParkingEvent item, bool showAmounts, bool offerPayment = false)
    {
        // When showAmounts is false, no payment is looked up and fee is null, so amountDue and
        // paidAmount are null and paidAt and paidBy are empty. A null fee also fails fee > 0.
        ParkingPayment payment = null; if (showAmounts) data.payments.TryGetValue(item.id, out payment);
        decimal? fee = showAmounts ? item.amount : null; ParkingVisit visit = null;
        // The visit is fetched only for an unpaid event with a positive fee and a session id.
        // Otherwise it stays null, and canPay depends on how ParkingPayableVisit treats a null
        // visit.
        if (offerPayment && payment == null && fee > 0 && !String.IsNullOrEmpty(item.sessionId))
            data.ReadIndex().visits.TryGetValue(item.sessionId, out visit);
        return new {
            id = item.id, cameraId = item.cameraId, camera = item.camera, plate = item.plate, time = item.time,
            direction = item.direction, status = item.status, sessionId = item.sessionId, photo = item.photo,
            photoNote = item.photoNote, photoVersion = item.photoVersion, amount = fee, feeExempt = item.feeExempt,
            entryTime = item.entryTime, durationMinutes = item.durationMinutes,
            amountDue = payment == null ? fee : 0m, paidAmount = payment == null ? (fee.HasValue ? 0m : (decimal?)null) : payment.amount,
            paidAt = payment == null ? "" : payment.paidAt, paidBy = payment == null ? "" : payment.actor,
            canPay = ParkingPayableVisit(visit, item) && !HasOtherPayableExit(data, visit, item)
        };
    }

    // Returns null unless the visit has exactly one payable exit with a valid payment id.
    private static ParkingEvent ParkingUniquePayableExit(ParkingStore data, ParkingVisit visit)
    {
        ParkingEvent result = null;
        // A second payable exit, or a payable exit whose id fails ParkingPaymentId, makes the
        // result null, so payment is offered only when the exit to charge is unambiguous.
        foreach (ParkingEvent row in data.ReadIndex().calculatedExits[visit.id])
            if (ParkingPayableVisit(visit, row)) { if (result != null || !ParkingPaymentId(row.id)) return null; result = row; }
        return result;
    }

    private object ParkingAccountingReport(ParkingStore data, DateTime from, DateTime to, string plate, int offset, bool offerPayment)
    {
        Dictionary<string, ParkingPayment> payments = data.ReadIndex().payments;
        string first = ParkingTime(from), last = ParkingTime(to);
        // Visits are kept by exit time in the half-open window [from, to), compared as ParkingTime
        // strings in ordinal order. Visits with no exit are skipped, and plate is matched as a
        // substring of the ParkingPlate form.
        var due = data.visits.Where(v => v.exit != "" && String.CompareOrdinal(v.exit, first) >= 0 && String.CompareOrdinal(v.exit, last) < 0
            && (plate == "" || ParkingPlate(v.plate).Contains(plate))).Select(v => { ParkingPayment p; payments.TryGetValue(v.id, out p);
            return new { visit = v, paidAmount = p == null ? 0 : p.amount, amountDue = p == null ? v.amount : 0, paidAt = p == null ? "" : p.paidAt, paidBy = p == null ? "" : p.actor }; }).ToList();
        // Receipts are chosen by paidAt rather than by exit time, so receivedIQD can include
        // payments for visits that exited outside the window. visitPaymentsIQD counts only
        // payments on the listed visits.
        var receiptsByDay = data.payments.Values.Where(p => String.CompareOrdinal(p.paidAt, first) >= 0 && String.CompareOrdinal(p.paidAt, last) < 0
            && (plate == "" || p.plateKey.Contains(plate))).GroupBy(p => p.paidAt.Substring(0, 10)).ToDictionary(g => g.Key, g => g.Sum(p => p.amount));
        var exitsByDay = due.ToLookup(r => r.visit.exit.Substring(0, 10));
        // A day that has receipts but no exits gets an empty lookup group, which gives a count of
        // 0 and zero amount and due.
        var allDays = exitsByDay.Select(g => g.Key).Union(receiptsByDay.Keys);
        // Records are listed newest exit first. For example, with 25 visits and a PageSize of 20,
        // offset 0 gives hasMore true and offset 20 gives false.
        return new {
            total = due.Count, IQD = due.Sum(r => r.visit.amount), receivedIQD = receiptsByDay.Values.Sum(), visitPaymentsIQD = due.Sum(r => r.paidAmount), dueIQD = due.Sum(r => r.amountDue), currency = "IQD", offset = offset,
            hasMore = offset + PageSize < due.Count, records = due.OrderByDescending(r => r.visit.exit, StringComparer.Ordinal)
                .Skip(offset).Take(PageSize).Select(r => { ParkingEvent payableExit = offerPayment && r.amountDue > 0 && r.visit.feeExempt == false && ParkingPaymentId(r.visit.id) ? ParkingUniquePayableExit(data, r.visit) : null;
                    // A record offers payment only when offerPayment is set, money is due, the
                    // visit is not fee exempt, its id is valid and exactly one payable exit
                    // exists. exitEventId is that exit's id, otherwise it is empty.
                    return new { id = r.visit.id, plate = r.visit.plate, entry = r.visit.entry, exit = r.visit.exit, entryCamera = r.visit.entryCamera, exitCamera = r.visit.exitCamera, status = r.visit.status, tariff = r.visit.tariff, amount = r.visit.amount, minutes = r.visit.minutes, feeExempt = r.visit.feeExempt, paidAmount = r.paidAmount, amountDue = r.amountDue, paidAt = r.paidAt, paidBy = r.paidBy, exitEventId = payableExit == null ? "" : payableExit.id, canPay = payableExit != null }; }).ToArray(),
            daily = allDays.OrderByDescending(day => day, StringComparer.Ordinal).Select(day => { var rows = exitsByDay[day]; decimal receipts; receiptsByDay.TryGetValue(day, out receipts); return new { day = day, count = rows.Count(), amount = rows.Sum(r => r.visit.amount), received = receipts, due = rows.Sum(r => r.amountDue) }; }).ToArray()
        };
    }

    private PolicyDeliveryTotals PolicyProgress(ParkingBlockedPlate p)
    {
        // verified counts sent targets whose applied state equals the plate's active flag. A sent
        // target that disagrees falls in no bucket, so the buckets need not add up to total.
        return new PolicyDeliveryTotals {
            total = p.targets.Count,
            verified = p.targets.Count(t => t.status == "sent" && t.applied == p.active),
            pending = p.targets.Count(t => t.status == "pending"),
            sending = p.targets.Count(t => t.status == "sending"),
            failed = p.targets.Count(t => t.status == "failed"),
            removed = p.targets.Count(t => t.status == "removed")
        };
    }

    private string PolicyLastActivity(ParkingBlockedPlate p)
    {
        IEnumerable<string> values = p.targets.Select(t => t.sentAt)
            .Concat(new string[] { p.updated, p.lastRequest });
        // The newest of all sentAt values, updated and lastRequest wins in ordinal order, and
        // nulls sort below any string.
        return values.OrderByDescending(value => value, StringComparer.Ordinal).FirstOrDefault() ?? p.updated;
    }

    private object LatestPolicyTransfer(ParkingBlockedStore data, string list)
    {
        ParkingBlockedPlate latest = data.plates.Where(row => row.list == list).OrderByDescending(PolicyLastActivity, StringComparer.Ordinal).FirstOrDefault();
        if (latest == null) return null;
        PolicyDeliveryTotals progress = PolicyProgress(latest);
        // The first matching case decides: sending beats pending, which beats failed or removed.
        // For example, 1 sending target and 2 failed report "Sending…", and 0 targets report "No
        // cameras configured".
        string status = progress.sending > 0 ? "Sending…" : progress.pending > 0 ? "Waiting to send"
            : progress.failed + progress.removed > 0 ? "Needs review" : progress.total == 0 ? "No cameras configured" : "Finished";
        return new { plate = latest.plate, list = latest.list, active = latest.active, time = PolicyLastActivity(latest), status = status, counts = progress };
    }

    public static JavaScriptSerializer Json()
    {
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
    }

    internal static string S(Dictionary<string, object> b, string k)
    {
        // A missing key reads as "", and any other value is turned into text.
        return b.ContainsKey(k) ? Convert.ToString(b[k]) : "";
    }

    internal static int I(Dictionary<string, object> b, string k, int fallback)
    {
        int parsed;
        // A value that is missing or not an integer string yields fallback.
        return int.TryParse(S(b, k), out parsed) ? parsed : fallback;
    }

    private static byte[] Dec(string s)
    {
        // Converts URL-safe base64 back to the standard alphabet and restores the padding. A
        // 6-character input gets (4 - 2) % 4 = 2 '=' signs, and an 8-character input gets 0.
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    public object License(string token, bool activate = false)
    {
        if (!BraranixShortLicense.IsShort(token)) throw new Exception("Enter the activation code issued by BRARANIX License Studio for this application.");
        // Only the short code format gets this far. The check, and activation when it is asked
        // for, use a folder under dataDir.
        return BraranixShortLicense.Check(token, BusinessHostedProduct, Path.Combine(dataDir, "short-license-activations"), activate);
    }

    private object ValidateMonthly(string token, Dictionary<string, object> payload, bool activate)
    {
        // The whole read, check and rewrite happens under licenseGate, so two calls cannot
        // interleave on the activation file.
        lock (licenseGate)
        {
            string id = S(payload, "id");
            // The id must be 8 to 80 letters, digits or hyphens, and it also becomes a file name.
            // The licence must be for exactly one month.
            if (!Regex.IsMatch(id, "^[A-Za-z0-9-]{8,80}$") || I(payload, "months", 0) != 1) throw new Exception("Invalid monthly license.");
            string tokenHash;
            // Only an uppercase hex SHA-256 of the token is stored; it later ties the activation
            // file to the same token.
            using (SHA256 sha = SHA256.Create()) tokenHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(token))).Replace("-", "");
            string dir = Path.Combine(dataDir, "license-activations"), path = Path.Combine(dir, id + ".bin");
            Directory.CreateDirectory(dir);
            DateTime now = DateTime.UtcNow; MonthlyActivation activation;
            if (File.Exists(path))
            {
                // DPAPI decryption for the current Windows user fails for a file that was altered
                // or came from another user, and the error is reported as unverifiable data.
                try { activation = Json().Deserialize<MonthlyActivation>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser))); }
                catch { throw new Exception("Monthly activation data could not be verified. Contact the administrator."); }
            }
            else
            {
                if (!activate) throw new Exception("Activate this monthly license on this Windows host first.");
                activation = new MonthlyActivation { tokenHash = tokenHash, firstUtc = now.ToString("o"), expiresUtc = now.AddMonths(1).ToString("o"), lastUtc = now.ToString("o") };
            }
            DateTime first, expires, last; DateTimeStyles styles = DateTimeStyles.RoundtripKind;
            // Besides parsing, expires must be exactly one calendar month after first, so changing
            // either date alone is rejected.
            if (activation == null || activation.tokenHash != tokenHash || !DateTime.TryParse(activation.firstUtc, null, styles, out first) || !DateTime.TryParse(activation.expiresUtc, null, styles, out expires) || !DateTime.TryParse(activation.lastUtc, null, styles, out last) || expires != first.AddMonths(1)) throw new Exception("Monthly activation data is invalid.");
            // The clock may be up to two minutes behind the last check: one minute behind passes,
            // three minutes behind fails. lastUtc only ever moves forward.
            if (now < last.AddMinutes(-2)) throw new Exception("Windows clock is behind the last license check. Correct the clock.");
            if (now >= expires) throw new Exception("This one-month license has expired.");
            if (now > last) activation.lastUtc = now.ToString("o");
            // The state is written to a .tmp file first, then swapped in with File.Replace, which
            // keeps a .bak of the old file, or moved into place on first activation.
            string tmp = path + ".tmp"; File.WriteAllBytes(tmp, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json().Serialize(activation)), null, DataProtectionScope.CurrentUser)); if (File.Exists(path)) File.Replace(tmp, path, path + ".bak"); else File.Move(tmp, path);
            // The caller's payload is changed in place and returned with the activation's start
            // and end times.
            payload["activatedAt"] = activation.firstUtc; payload["effectiveExpires"] = activation.expiresUtc;
            return payload;
        }
    }

    private string Protect(string password)
    {
        // The password is encrypted with DPAPI for the current Windows user and stored as base64;
        // Password reverses this.
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
    }

    private string Password(Cam c)
    {
        // An empty secret means no password and returns "" without calling DPAPI.
        return string.IsNullOrEmpty(c.secret) ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(c.secret), null, DataProtectionScope.CurrentUser));
    }

    private void Persist()
    {
        // The whole cameras collection, including encrypted secrets, is written through the same
        // writer used for parking data.
        ProtectedLocalFile.Write(Path.Combine(dataDir, "cameras.json"), Json().Serialize(cameras));
    }
}
