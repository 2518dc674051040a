using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Ceville
{
    /// <summary>
    /// The developer console is the process's standard input and output. Script output goes to
    /// standard output; lines typed on standard input are read by a background thread and run
    /// on the main loop's thread by ExecutePending.
    /// </summary>
    internal class DevConsole
    {
        static DevConsole INSTANCE = null;

        internal static DevConsole Instance
        {
            get
            {
                if (INSTANCE == null)
                    INSTANCE = new DevConsole();
                return INSTANCE;
            }
        }

        /// <summary>Standard output as a stream, for the script's output.</summary>
        public readonly Stream InStream = Console.OpenStandardOutput();
        /// <summary>Standard output as text, for the script's output.</summary>
        public readonly TextWriter In = Console.Out;

        private Queue<string> lines = new Queue<string>();
        private bool promptShown;
        // The indent offered after the last prompt.
        private string autoindent = string.Empty;

        private DevConsole()
        {
            Thread reader = new Thread(Read);
            reader.IsBackground = true;
            reader.Start();
        }

        private void Read()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                lock (lines)
                    lines.Enqueue(line);
            }
        }

        /// <summary>
        /// Runs the lines typed since the last call, on the calling thread, and shows the prompt.
        /// The offered indent is already on screen after the prompt, so it is part of the line
        /// that follows it.
        /// </summary>
        internal void ExecutePending()
        {
            if (!promptShown)
            {
                promptShown = true;
                In.Write(Python.PROMPT);
            }
            while (true)
            {
                string line;
                lock (lines)
                {
                    if (lines.Count == 0)
                        return;
                    line = lines.Dequeue();
                }
                string write;
                // Before any location has run the scripts, the console starts them itself.
                Python._Init();
                string prompt = Python.Instance.ExecuteInteractive(autoindent + line, out write, out autoindent);
                // An error text does not end its line, the prompt goes on the next one.
                if (write.Length > 0 && !write.EndsWith("\n"))
                    write += Environment.NewLine;
                In.Write(write);
                In.Write(prompt + autoindent);
            }
        }
    }
}
