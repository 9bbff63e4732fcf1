// The host's input and display: typed commands read on stdin, run between frames on the loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        /// <summary>A drag under way: one step a frame; the commands after it wait for its end.</summary>
        private IEnumerator<bool> _gesture;
        /// <summary>The latest player who asked to join this player's party.</summary>
        private Nakama.IUserPresence _joinRequest;

        public Commands(TextWriter output)
        {
            _out = output;
            // What a party menu would show as it happens.
            PartyService.Changed += () => Say(PartyService.Instance == null || !PartyService.Instance.InParty ? "[party] none"
                : $"[party] {PartyService.Instance.PartyId} {(PartyService.Instance.IsLeader ? "leader" : "member")}: "
                  + string.Join(", ", PartyService.Instance.Members.Select(m => m.Username)));
            PartyService.JoinRequested += presence => Say($"[party] join request from {(_joinRequest = presence).Username}");
            PartyService.Error += message => Say($"[party] error: {message}");
            MatchmakingService.OnStatus += status => { if (PartyService.Instance != null && PartyService.Instance.InParty) Say($"[party] {status}"); };
        }

        private void Say(string line)
        {
            _out.WriteLine(line);
            _out.Flush();
        }

        /// <summary>PartyService's calls, as the party menu the project lacks would make them.</summary>
        private void Party(string words)
        {
            var party = PartyService.Instance;
            var parts = words.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string verb = parts.Length > 0 ? parts[0] : "", arg = parts.Length > 1 ? parts[1] : "";
            if (party == null) { Say("party: no party service in this scene"); return; }
            switch (verb)
            {
                case "create" when Enum.TryParse<GameMode>(arg, true, out var mode): _ = party.CreateAsync(mode); break;
                case "join": _ = party.JoinAsync(arg); break;
                case "accept" when _joinRequest != null: _ = party.AcceptAsync(_joinRequest); break;
                case "accept": Say("party accept: nobody has asked to join"); break;
                case "queue": _ = party.QueueAsync(GameModeExtensions.FromModeKey(party.Current?.Label)); break;
                case "cancel": _ = party.CancelQueueAsync(); break;
                case "leave": _ = party.LeaveAsync(); break;
                default: Say("party: create MODE | join ID | accept | queue | cancel | leave"); break;
            }
        }

        public void ReadFrom(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null) _lines.Add(line);
        }

        /// <summary>Runs the commands that are due: the next step of a drag, then the typed lines up to the next unfinished wait or drag.</summary>
        public void RunDue()
        {
            if (_gesture != null && _gesture.MoveNext()) return;
            _gesture = null;
            while (_gesture == null && Time.unscaledTime >= _waitUntil && _lines.TryTake(out var line))
                Run(line);
        }

        /// <summary>The Nth shown UI Toolkit element of that name or ".class" (a button first), else the Nth uGUI button, toggle or field.
        /// A click tries the whole of its words as the name first, for names with spaces (the gear panel's "Tab_Upper Body").</summary>
        private static bool Click(string name, int n)
        {
            foreach (var shown in new IReadOnlyList<VisualElement>[] { UIToolkitHost.FindShown<Button>(name), UIToolkitHost.FindShown<VisualElement>(name) })
                if (shown.Count >= n && UIToolkitHost.Click(shown[n - 1])) return true;
            var objects = UGuiHost.FindAll(name);
            return objects.Count >= n && UGuiHost.Click(objects[n - 1]);
        }

        private static bool Type(string name, int n, string text)
        {
            foreach (var shown in new IReadOnlyList<VisualElement>[] { UIToolkitHost.FindShown<TextField>(name), UIToolkitHost.FindShown<VisualElement>(name) })
                if (shown.Count >= n && UIToolkitHost.Type(shown[n - 1], text)) return true;
            var objects = UGuiHost.FindAll(name);
            return objects.Count >= n && UGuiHost.Type(objects[n - 1], text);
        }

        /// <summary>A drag across the first shown UI Toolkit element of that name, else the uGUI object: a move a frame for that long.</summary>
        private static IEnumerator<bool> Drag(string name, Vector2 delta, float seconds)
        {
            int moves = Mathf.Max(1, Mathf.RoundToInt(seconds / Program.FrameTime));
            var shown = UIToolkitHost.FindShown<VisualElement>(name);
            if (shown.Count > 0) return UIToolkitHost.Drag(shown[0], delta, moves);
            var go = UGuiHost.Find(name);
            return go != null ? UGuiHost.Drag(go, delta, moves) : null;
        }

        /// <summary>"NAME [N] REST": the target, which of that name (1 unless a whole number follows the name, with more after it when
        /// <paramref name="restFollows"/>), and the rest.</summary>
        private static (string name, int n, string rest) Target(string words, bool restFollows)
        {
            var parts = words.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1 && int.TryParse(parts[1], out int n) && n > 0 && (!restFollows || parts.Length > 2))
                return (parts[0], n, parts.Length > 2 ? parts[2] : "");
            int gap = words.IndexOf(' ');
            return gap < 0 ? (words, 1, "") : (words.Substring(0, gap), 1, words.Substring(gap + 1));
        }

        private static bool TryVector(string[] words, int at, out Vector2 v)
        {
            v = default;
            if (words.Length < at + 2 || !float.TryParse(words[at], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(words[at + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return false;
            v = new Vector2(x, y);
            return true;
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
                    var (clicked, n, _) = Target(rest, false);
                    if (!Click(rest, 1) && !Click(clicked, n)) _out.WriteLine($"click: nothing shown called '{clicked}' ({n}) takes a click");
                    break;
                case "type":
                    var (target, nth, text) = Target(rest, true);
                    if (!Type(target, nth, text)) _out.WriteLine($"type: nothing shown called '{target}' ({nth}) takes text");
                    break;
                case "press":
                    var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    int reached = words.Length == 0 ? 0 : TryVector(words, 1, out var stick) ? InputHost.Press(words[0], stick) : InputHost.Press(rest);
                    if (reached == 0) _out.WriteLine($"press: no enabled input action '{rest}'");
                    break;
                case "release":
                    if (InputHost.Release(rest) == 0) _out.WriteLine($"release: no enabled input action '{rest}'");
                    break;
                case "key":
                case "keyup":
                    if (!Enum.TryParse<Key>(rest, true, out var key) || key == Key.None) _out.WriteLine($"{verb}: no key '{rest}'");
                    else if (verb == "key") InputHost.PressKey(key);
                    else InputHost.ReleaseKey(key);
                    break;
                case "drag":
                    var dragWords = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    float dragSeconds = 1f / 6f;
                    if (!TryVector(dragWords, 1, out var delta) || dragWords.Length > 3
                        && !float.TryParse(dragWords[3], NumberStyles.Float, CultureInfo.InvariantCulture, out dragSeconds))
                        _out.WriteLine("drag: NAME DX DY [SECONDS] expected");
                    else if ((_gesture = Drag(dragWords[0], delta, dragSeconds)) == null) _out.WriteLine($"drag: nothing shown called '{dragWords[0]}' takes a drag");
                    break;
                case "show":
                    _out.WriteLine(Display.Show());
                    break;
                case "party":
                    Party(rest);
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
