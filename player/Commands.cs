// The host's input and display: typed commands read on stdin, run between frames on the loop.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Player
{
    public sealed class Commands
    {
        private readonly TextWriter _out;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        private float _waitUntil = -1f;

        public Commands(TextWriter output) { _out = output; }

        public void ReadFrom(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null) _lines.Add(line);
        }

        /// <summary>Runs the commands that are due: all typed lines, up to the next unfinished wait.</summary>
        public void RunDue()
        {
            while (Time.unscaledTime >= _waitUntil && _lines.TryTake(out var line))
                Run(line);
        }

        public void Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "wait":
                    if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                        _waitUntil = Time.unscaledTime + seconds;
                    else _out.WriteLine("wait: seconds expected");
                    break;
                case "show":
                    _out.WriteLine(Display.Show());
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    _out.WriteLine($"unknown command: {verb}");
                    break;
            }
            _out.Flush();
        }
    }
}
