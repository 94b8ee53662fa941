namespace PelvaLix.Tools;

/// <summary>Запрос на создание типов профилей и размещение их по стенам.</summary>
internal sealed class ProfilesRequest
{
    public List<ProfileDef> Profiles = new();
    /// <summary>
    /// Both flags start true, so a new request asks for both steps.
    /// </summary>
    public bool CreateTypes = true;
    public bool PlaceOnWalls = true;
}
