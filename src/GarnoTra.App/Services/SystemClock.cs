using GarnoTra.Core.Services;

namespace GarnoTra.App.Services;

public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}
