/*
 * Turns a risk score into a warning label and advice text, and carries the reasons and optional
 * community lookup alongside it.
 */
namespace Dranoto.Core.Spam;

public sealed record ScamVerdict(
    int Risk,
    string Kind,
    string Value,
    List<string> Reasons,
    SpamLookup? Community)
{
    /// <summary>
    /// Arms are tried top down, so a Risk of 40 fails the 70 test and becomes "Suspicious";
    /// anything below 15, negatives included, gives "No warning signs".
    /// </summary>
    public string Level => Risk switch
    {
        >= 70 => "Dangerous",
        >= 35 => "Suspicious",
        >= 15 => "Be careful",
        _ => "No warning signs"
    };

    /// <summary>
    /// Uses the same thresholds as Level, so the advice always matches the label.
    /// </summary>
    public string Advice => Risk switch
    {
        >= 70 => "Don't click, reply, call back or pay. Delete it - and if you already entered details, change that password and call your bank on the number on your card.",
        >= 35 => "Be careful. Go to the company's real website or app yourself instead of using this link or number.",
        >= 15 => "A warning sign. If it asks you to sign in, pay or call, go to the company's own website or app instead.",
        _ => "Nothing suspicious found - but no checker is perfect. If it asks for money or passwords, verify it another way."
    };
}
