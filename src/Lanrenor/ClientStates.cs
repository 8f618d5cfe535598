namespace Lanrenor;



public static class ClientStates
{
    /// <summary>
    /// The translation of "ClientState_" + the member's name, or the name itself without a
    /// translator.
    /// </summary>
    public static string getName(ClientState state)
    {
        var name = state.ToString();
        return Localize.translator?.Invoke("ClientState_" + name, []) ?? name;
    }
}



/// <summary>
/// One client in the status response's client JSON.
/// </summary>
public class ClientLiveInfo
{
    public string? clientId { get; set; }
    public string? version { get; set; }
    public string? osVersion { get; set; }
    public string? machineName { get; set; }
    public string? mac { get; set; }
    public long elapsedSec { get; set; }
    public long lastLiveElapsedMs { get; set; }
    public int state { get; set; }
}
