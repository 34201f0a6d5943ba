namespace FAR.App;

/// <summary>Pages that need the client session implement this.</summary>
public interface IClientPage
{
    /// <summary>
    /// Called with the session the page should use.
    /// </summary>
    void Init(ClientSession session);
}
