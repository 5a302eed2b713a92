/*
 * Reports that the engine slot cannot be determined, optionally wrapping a switcher card port
 * conflict as the inner cause.
 */
namespace StingrayDeviceManager;

public class EngineLocationUnknownException : StingrayHardwareException
{
    /// <summary>
    /// The inner SwitcherCardPortMismatchException is built only when both card locations are
    /// given; if either is null, null is passed instead.
    /// </summary>
    public EngineLocationUnknownException(
        SwitcherCardLocation? zynqLocation = null,
        SwitcherCardLocation? smarcLocation = null)
        : base(
        "Engine slot cannot be determined",
        "Double check the correct firmware is on each switcher card, or else contact ZenbeNia support",
        "Engine location unknown! This may be due to a conflict between the switcher cards.",
        zynqLocation is not null && smarcLocation is not null
        ? new SwitcherCardPortMismatchException(zynqLocation.Value, smarcLocation.Value)
        : null)
    {
    }
}
