using UnityEngine;

namespace ForgeUI
{
    /// <summary>A prompt's answer.</summary>
    public enum ConfirmAnswer : byte
    {
        /// <summary>The player agreed.</summary>
        Confirm = 0,

        /// <summary>The player declined.</summary>
        Cancel = 1,

        /// <summary>The prompt went away without an answer.</summary>
        Dismissed = 2,
    }
}
