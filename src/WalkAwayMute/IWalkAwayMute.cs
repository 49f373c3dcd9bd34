namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.WalkAwayMute
{
    /// <summary>
    /// Walk-away mute: mutes the call in progress of the voice-call applications when the user
    /// walks away from the machine.
    /// </summary>
    internal interface IWalkAwayMute
    {
        /// <summary>Connects to the voice-call applications (the plugin State turned on).</summary>
        void InitializeVoip();

        /// <summary>Disconnects from the voice-call applications (State off or deactivation).</summary>
        void UninitVoip();

        /// <summary>
        /// Starts or stops acting on the user's presence changes after State, WalkAwayMute or
        /// the sensors changed.
        /// </summary>
        void AdjustPresenceChangedEvent();
    }
}
