/*
 * Holds the values from one device read, including position offsets and alarm text, and gives the
 * running program's directory.
 */
using System.IO;

namespace FCTerm3
{

    public class ValueReadContext
    {
        public int CommandPosition { get; set; }
        public int EncoderPosition { get; set; }
        public int D5180AlarmBitmap { get; set; }
        /// <summary>
        /// Null means no temperature was read.
        /// </summary>
        public uint? Temperature { get; set; } = null;
        public int Diff { get; set; }

        public int CommandPositionOffset { get; internal set; }
        public int EncoderPositionOffset { get; internal set; }
        public string D4010AlertNum { get; set; }
        public string AlertMessage { get; set; }
    }

    public class Global
    {
        public static string ExecPath()
        {
            // Uses the first command-line argument as the program path and appends a backslash to
            // its directory.
            string path = Path.GetDirectoryName(System.Environment.GetCommandLineArgs()[0]);
            return path + "\\";
        }
    }
}
