namespace Brimerel.Xcalibur.Service.Module.Instrument
{
    /// <summary>
    /// Reads run times and mass counts from an instrument method's text.
    /// </summary>
    public interface IMethodMassListReader
    {
        MethodData GetMethodData();
    }
}
