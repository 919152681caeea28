/*
 * Reads a named embedded resource of the running assembly as UTF-8 text for display, or returns a
 * fixed notice when no resource has that name.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace BribeTro.FreeHelper {
    internal static class HelpResource {
        public static string Read(string name) {
            using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                if(stream==null) return "Help content is not available in this build.";
                using(var reader=new StreamReader(stream,Encoding.UTF8)) {
                    // Folding CRLF and lone CR into LF first keeps existing CRLF pairs from
                    // doubling into CR CR LF when every LF is widened below.
                    string text=reader.ReadToEnd().Replace("\r\n","\n").Replace('\r','\n');
                    return text.Replace("\n","\r\n");
                }
            }
        }
    }
}
