namespace FileOrchestrator {

    public enum ERole : uint {
        eConsole,
        eMultimedia,
        eCommunications
    }

    /// <summary>
    /// Sets the default audio endpoint of a role; returns an HRESULT.
    /// </summary>
    public interface IPolicyConfig {
        int SetDefaultEndpoint(string deviceId, uint role);
    }
}
