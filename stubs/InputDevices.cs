// Stand-in for the DirectInput controller host, which no served package provides. Tokens in the
// file named by ZENLATEC_INPUT: "{guid}:b5" holds button 5 of that controller, "{guid}:h0=9000"
// turns its hat 0 to 90 degrees; a controller named there is plugged in, and "{guid}" alone plugs it
// in with nothing held.
namespace ZenlaTec.Native;

internal static class InputDevices
{
    public static bool Available(Guid id) => Parts(id).Any();

    public static bool Pressed(Guid id, int? button, int? hat, int? direction)
    {
        var buttons = new bool[128];
        int[] hats = [-1, -1, -1, -1];
        foreach (var part in Parts(id))
            if (part is ['b', .. var b] && int.TryParse(b, out int index) && index is >= 1 and <= 128) buttons[index - 1] = true;
            else if (part.Split('=') is [['h', .. var h], var angle] && int.TryParse(h, out int at) && at is >= 0 and < 4 && int.TryParse(angle, out int degrees)) hats[at] = degrees;
        return InputBinding.Matches(buttons, hats, button, hat, direction);
    }

    /// <summary>
    /// What follows "{guid}:" in each token that names this controller.
    /// </summary>
    private static IEnumerable<string> Parts(Guid id)
        => (Environment.GetEnvironmentVariable("ZENLATEC_INPUT") is { } path && File.Exists(path) ? File.ReadAllText(path) : "")
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(token => token.Split(':', 2))
            .Where(pair => Guid.TryParse(pair[0], out var named) && named == id)
            .Select(pair => pair.Length == 2 ? pair[1] : "");
}
