namespace ASCOM.IXLATEC
{
    /// <summary>
    /// State the driver shares between the client's calls, the status timer and the setup dialog.
    /// </summary>
    internal static class common
    {
        #region Connection and move state

        /// <summary>
        /// Shared by every driver instance and changed only by Connected, so a new instance leaves
        /// another's connection alone.
        /// </summary>
        internal static bool connectedState = false;

        /// <summary>
        /// How long a move may take before its target is taken as reached, in ms.
        /// </summary>
        internal static int cfwWaitTime;

        /// <summary>
        /// Position reported to the client; -1 while moving.
        /// </summary>
        internal static short curPosition;

        internal static short dstPosition;

        /// <summary>
        /// Last position the camera reported.
        /// </summary>
        internal static int currentCfwStatus;

        #endregion

        #region Settings

        internal static int fwSlotsNum;

        /// <summary>
        /// Names and focus offsets of as many slots as the setup dialog allows.
        /// </summary>
        internal static string[] fwNames = new string[8];

        internal static int[] fwOffsets = new int[8];

        #endregion
    }
}
