using UnityEngine;

namespace KinematicCharacterController
{ 
    /// <summary>
    /// Handling method for stepping
    /// </summary>
    public enum StepHandlingMethod
    {
        /// <summary>
        /// None is 0, so it is the default for unassigned fields.
        /// </summary>
        None,
        Standard,
        Extra
    }
}
