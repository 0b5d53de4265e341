/*
 * Declares the logging contract these utilities use. Each level method takes the message plus
 * caller member name and line number, filled in by the compiler when omitted. SetFileName picks
 * the output file and append mode. The interface is hidden from COM.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CSharpUtils.CSLogger
{
    [ComVisible(false)]
    public interface ILogger
    {
        string log_fle_path { get; set; }
        void Debug(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
        void Error(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
        void Fatal(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
        void Info(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
        void SetFileName(string Filename, string logFlePath = "", bool append = true);
        void Trace(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
        void Warning(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0);
    }
}
