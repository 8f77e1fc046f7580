// Stand-in for the host game's terminal: keywords (verbs and nouns), nodes, the parser that turns
// a typed sentence into a node (CONFIRM/DENY options of a node that awaits confirmation come
// first), and loading a node: a reroute to a level id, placeholders filled plainly.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int itemCost;
    public int buyRerouteToMoon = -1;
    public int displayPlanetInfo = -1;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun() { }
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result)
    {
        this.noun = noun;
        this.result = result;
    }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes;
    public SelectableLevel[] moonsCatalogueList = new SelectableLevel[0];
    public int groupCredits = 60;
    TerminalNode _awaiting;

    static TerminalNode Error(string text)
    {
        var n = ScriptableObject.CreateInstance<TerminalNode>();
        n.displayText = text + "\n\n";
        return n;
    }

    public void BeginUsingTerminal(PlayerControllerB player) => player.inTerminalMenu = true;
    public void QuitTerminal(PlayerControllerB player) => player.inTerminalMenu = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence(string sentence)
    {
        // Words are matched whole and exactly, unlike the game's terminal, which also accepts the
        // start of a word, such as a moon's name cut short.
        var words = sentence.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return Error("");
        var awaiting = _awaiting;
        _awaiting = null;
        var option = awaiting?.terminalOptions.FirstOrDefault(o => o.noun != null && o.noun.word == words[0]);
        if (option != null) return option.result;

        var keyword = terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == words[0]);
        if (keyword == null) return Error("[There was no action supplied with the word.]");
        if (keyword.specialKeywordResult != null) return keyword.specialKeywordResult;
        if (keyword.isVerb)
        {
            var noun = words.Length < 2 ? null : keyword.compatibleNouns.FirstOrDefault(n => n.noun != null && n.noun.word == words[1]);
            return noun?.result ?? Error("[There was no object supplied with the action, or your word was typed incorrectly or does not exist.]");
        }
        var byDefault = keyword.defaultVerb?.compatibleNouns.FirstOrDefault(n => n.noun == keyword);
        return byDefault?.result ?? Error("[There was no action supplied with the word.]");
    }

    /// <summary>Shows the node: returns its text, reroutes the ship when the node says so.</summary>
    public string LoadNewNode(TerminalNode node)
    {
        if (node.terminalOptions != null && node.terminalOptions.Length > 0) _awaiting = node;
        if (node.buyRerouteToMoon >= 0)
        {
            groupCredits -= node.itemCost;
            StartOfRound.Instance.ChangeLevel(node.buyRerouteToMoon);
        }
        // The time placeholders become empty and the buying percentage is always 100%, where the
        // game fills in the current time and rate.
        return node.displayText
            .Replace("[totalCost]", "$" + node.itemCost)
            .Replace("[playerCredits]", "$" + groupCredits)
            .Replace("[currentPlanetTime]", "")
            .Replace("[planetTime]", "")
            .Replace("[companyBuyingPercent]", "100%");
    }
}
