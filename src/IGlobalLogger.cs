using Microsoft.Extensions.Logging;

namespace Brimerel.Xcalibur.Service.Contracts
{
    /// <summary>
    /// The host's logger, handed in through the container.
    /// </summary>
    public interface IGlobalLogger
    {
        ILogger GetLogger();
    }
}
