// Replacement of the maker's API assembly: a component with a continual position (servo).
namespace ZENLELIO.MTB.Api
{
    using System.Collections;

    /// <summary>
    /// Tells the new targets of a move, by component ID.
    /// </summary>
    public delegate void MTBContinualTargetPositionChangedHandler(Hashtable targetPositions);

    public interface IMTBContinual : IMTBComponent
    {
        int Position { get; }

        int MinPositionADValue { get; }

        int MaxPositionADValue { get; }

        double GetPosition(string unit);

        bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout);

        event MTBContinualTargetPositionChangedHandler MTBTargetPositionChangedEvent;
    }
}
