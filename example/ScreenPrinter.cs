// The engine's part: the screen, as lines on standard output. Each chat line once, when the chat view
// first shows it (marked when it has the moderators' colour); every other visible text as
// "OBJECT NAME: text" when it changes.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class ScreenPrinter
{
    readonly Dictionary<Object, string> shown = new Dictionary<Object, string>();
    List<string> chatShown = new List<string>();

    public void Print(TextWriter output)
    {
        List<ChatViewController> chat = Object.FindObjectsOfType<MessageViewController>()
            .SelectMany(m => m.content.GetComponentsInChildren<ChatViewController>().Reverse()).ToList();
        List<string> chatNow = chat.Select(c => (c.background.color == c.modColor ? "[mod] " : "") + Plain(c.text.text)).ToList();
        List<string> previous = chatShown.ToList();
        foreach (string line in chatNow)
        {
            if (!previous.Remove(line)) { output.WriteLine(line); }
        }
        chatShown = chatNow;

        HashSet<Object> chatTexts = new HashSet<Object>(chat.Select(c => (Object)c.text));
        foreach (Behaviour t in Object.FindObjectsOfType<Behaviour>().Where(o => o is TMP_Text || o is TMP_InputField))
        {
            if (chatTexts.Contains(t)) { continue; }
            string text = t is TMP_Text label ? (label.alpha > 0 ? label.text : "") : ((TMP_InputField)t).text;
            shown.TryGetValue(t, out string before);
            if (text != (before ?? "")) { if (text != "") { output.WriteLine($"{t.name}: {Plain(text)}"); } shown[t] = text; }
        }
    }

    public static string Plain(string richText) => Regex.Replace(richText, "<[^>]+>", "");
}
