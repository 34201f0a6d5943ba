/*
 * Lists the app's editions; FarFile's messages say only the client edition upgrades files.
 */
namespace FAR.Core.Services;

public enum AppEdition
{
    Client,
    Firm
}
