/*
 * Fetches each served HTML page over HTTP and checks its content type and that it has no inline
 * script or style. It then checks the content types of the script and stylesheet each page links,
 * and of two images, and confirms that the update status handler answers idle.
 */
using System.Text.RegularExpressions;
using Xunit;

public class WebPageTests
{
    [Fact]
    public void EachPageLoadsItsScriptAndStyleFromTheServiceAndTheNamedImagesAreServed()
    {
        using (var app = new Service())
        {
            foreach (var page in new[] { "/", "/capacity-display.html", "/online-search.html" })
            {
                var html = app.Send("GET", page, null);
                Assert.Equal("text/html; charset=utf-8", html.Headers["Content-Type"]);
                // The Content-Security-Policy allows no inline script, style or handler.
                Assert.DoesNotMatch(@"<script>|<style|\son[a-z]+=|\sstyle=", html.Body);
                // Only the first script and the first stylesheet link are taken. When a page has
                // none, the empty path requests / and the content type check fails.
                var script = Regex.Match(html.Body, "<script src=\"([^\"]+)\"").Groups[1].Value;
                var style = Regex.Match(html.Body, "<link rel=\"stylesheet\" href=\"([^\"]+)\"").Groups[1].Value;
                Assert.Equal("text/javascript; charset=utf-8", app.Send("GET", "/" + script, null).Headers["Content-Type"]);
                Assert.Equal("text/css; charset=utf-8", app.Send("GET", "/" + style, null).Headers["Content-Type"]);
            }
            foreach (var image in new[] { "/parking-business-logo.png", "/demo-preview.png" })
                Assert.Equal("image/png", app.Send("GET", image, null).Headers["Content-Type"]);
        }
    }

    [Fact]
    public void TheShippedUpdateKeyLetsUpdateStatusAnswer()
    {
        // The update handler is called directly by reflection with an empty input dictionary and
        // must report idle.
        using (var app = new Service())
            Assert.Equal("idle", app.Call("UpdateAction", "/api/update/status", Service.Input(), true)["status"]);
    }
}
