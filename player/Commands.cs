// The host's input and display: typed commands read on stdin, run between frames on the loop.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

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

        /// <summary>A UI Toolkit element of that name (a button first, as a document may give a popup and a button one name), else a uGUI button, toggle or field.</summary>
        private static bool Click(string name)
        {
            var element = UIToolkitHost.Find<Button>(name) ?? UIToolkitHost.Find(name);
            if (element != null && UIToolkitHost.Click(element)) return true;
            var go = UGuiHost.Find(name);
            return go != null && UGuiHost.Click(go);
        }

        private static bool Type(string name, string text)
        {
            var element = UIToolkitHost.Find(name);
            if (element != null && UIToolkitHost.Type(element, text)) return true;
            var go = UGuiHost.Find(name);
            return go != null && UGuiHost.Type(go, text);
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
                case "click":
                    if (!Click(rest)) _out.WriteLine($"click: nothing shown called '{rest}' takes a click");
                    break;
                case "type":
                    int gap = rest.IndexOf(' ');
                    string target = gap < 0 ? rest : rest.Substring(0, gap);
                    if (!Type(target, gap < 0 ? "" : rest.Substring(gap + 1))) _out.WriteLine($"type: nothing shown called '{target}' takes text");
                    break;
                case "press":
                    if (InputHost.Press(rest) == 0) _out.WriteLine($"press: no enabled input action '{rest}'");
                    break;
                case "release":
                    if (InputHost.Release(rest) == 0) _out.WriteLine($"release: no enabled input action '{rest}'");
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
