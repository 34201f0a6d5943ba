namespace FAR.Core.Licensing;

public enum LicenseState
{
    /// <summary>
    /// Comments on the other members give the condition each one stands for.
    /// </summary>
    Missing,       // no activation on this device yet
    Invalid,       // licence file tampered / belongs to another client
    Valid,
    Trial,         // a trial licence, not yet expired
    ExpiringSoon,  // valid, with 15 days or fewer left
    Grace,         // online check failed, within grace window
    Expired,
    ClockTampered  // system date moved backwards
}
