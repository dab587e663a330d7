namespace ZENLELIO.MTB.MicControl
{
    using System.Collections.Generic;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// A component's place in the light path: the IDs of the components that follow it, and the
    /// components found for them.
    /// </summary>
    public class MTBObservationPathNode
    {
        public MTBObservationPathNode()
        {
            SuccessorIDs = new List<string>();
            Successors = new List<IMTBComponent>();
        }

        public List<string> SuccessorIDs { get; private set; }

        public List<IMTBComponent> Successors { get; private set; }
    }
}
