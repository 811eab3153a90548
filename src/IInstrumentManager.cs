namespace Brimerel.Xcalibur.Service.Contracts.Instrument
{
    /// <summary>
    /// Builds the instrument method for one injection, and stops a running build.
    /// </summary>
    public interface IInstrumentManager
    {
        void UpdateMethod(object actionTarget);

        bool DoTerminate();
    }
}
