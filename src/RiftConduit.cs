/*
 * Declares the licensing contracts: a store that reads and writes registration, trial and clock
 * state, a transport that sends an activation code with machine and install ids, and the license
 * statuses.
 */
namespace RiftConduit
{
    internal interface ILicensingStore
    {
        LicensingRegistration ReadRegistration();
        void WriteRegistration(LicensingRegistration state);
        LicensingTrial ReadTrial();
        void WriteTrial(LicensingTrial state);
        LicensingClockState ReadClock();
        void WriteClock(LicensingClockState state);
    }

    internal interface ILicensingTransport
    {
        LicensingServerResult Activate(string code, string machineId, string installId);
    }

    /// <summary>
    /// Explicit numbers keep each status's value fixed even if members are reordered.
    /// </summary>
    internal enum LicenseStatus
    {
        NotStarted = 0,
        TrialActive = 1,
        TrialExpired = 2,
        Registered = 3,
        Blocked = 4,
        ConnectionRequired = 5,
    }
}
