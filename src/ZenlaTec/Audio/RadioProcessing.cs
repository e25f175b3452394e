/*
 * Holds the voice-effect settings. Validate throws unless the profile is listed and every level is
 * finite and within 0..1.
 */
namespace ZenlaTec.Audio;

public sealed record RadioProcessing(bool Enabled = true, string Profile = "auto", float Amount = 0.65f, float Noise = 0, float Interference = 0)
{
    static readonly HashSet<string> Profiles = ["auto", "fleet", "clean", "flight", "deep-space", "tac-ha", "tac-gms", "tac-ssc", "tac-ipsn", "tac-horus"];
    public void Validate()
    {
        if (!Profiles.Contains(Profile) || !float.IsFinite(Amount) || Amount is < 0 or > 1 ||
            !float.IsFinite(Noise) || Noise is < 0 or > 1 || !float.IsFinite(Interference) || Interference is < 0 or > 1)
            throw new ArgumentException("Choose a valid radio sound.");
    }

    /// <summary>
    /// "auto" becomes "clean" for intercom and "fleet" otherwise. Any other profile passes through
    /// unchanged.
    /// </summary>
    public string Resolve(bool intercom) => Profile == "auto" ? intercom ? "clean" : "fleet" : Profile;
}
