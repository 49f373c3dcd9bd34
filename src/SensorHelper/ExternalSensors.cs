/*
 * Tracks an external proximity sensor through connect and disconnect. Detection sorts the sensors
 * a SensorSource reports into an external ToF and an external vision sensor, and the result sets
 * the external sensor type, the sensory category and whether the external ToF sensor is switched
 * on by HID commands. SensorManager.SensorEnter passes through _SensorEventLock and the
 * isExternalSensorInitialized flag into RegisterForExternalSensor. The SensorLeave handler on the
 * cloned ToF sensor moves the category back, saves and clears the plugin state when no internal
 * sensor remains, and restores camera-based selections. Both paths share persistent settings such
 * as SensoryCategory, IsExternalSensorActive and the Userselection slots, where NotSet marks an
 * empty slot.
 */
namespace Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.SensorHelper
{
	using Torritix.Enterprise.Client.Framework.Configuration;
	using Torritix.Enterprise.Client.Framework.Contract.ProximitySensor;
	using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Constants;
	using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Container;
	using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Extensions;
	using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications;
	using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Notifications.UwpNotifications;
	using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
	using Settings = Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.Settings;
	using Torritix.Enterprise.Client.Framework.Plugin.ProximitySensor.WalkAwayMute;
	using ProximitySensorHelper.Sensors;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows.Forms;

	/// <summary>
	/// Custom Sensor Manager class.
	/// </summary>
	[ExcludeFromCodeCoverage]
	internal sealed class ExternalSensors
	{
		#region Variable Declaration

		private static readonly Torritix.Asimov.Logger.ILog _Logger =
			  Torritix.Asimov.Logger.LogManager.GetLogger(typeof(ExternalSensors));

		/// <summary>
		/// Set once registration has handled an external ToF sensor and cleared on leave.
		/// SensorManager_SensorEnter reads it under _SensorEventLock, so later enter events for the
		/// same connect skip registration.
		/// </summary>
		private static bool isExternalSensorInitialized = false;

		private static readonly Object _SensorEventLock = new Object();

		/// <summary>
		/// Keeps the read, decide and write sequence in HandleEnableWithExternalMonitor for the
		/// setting value and its metadata from interleaving when plugin activation and sensor
		/// events both call it.
		/// </summary>
		private static readonly Object _AccessEnableWithExternalMonitorLock = new Object();

		/// <summary>
		/// Its presence subscription is readjusted after each connect and each disconnect, once the
		/// sensory category has been updated.
		/// </summary>
		private static readonly IWalkAwayMute _WalkAwayMuteHandler = WalkAwayMuteHandler.Instance;

		#endregion

		/// <summary>
		/// Snapshot of which external ToF and vision sensors one SensorSource reported; either
		/// property stays null when that kind is absent. The private constructor leaves
		/// DetectExternalSensors as the only way to build one.
		/// </summary>
		private class ExternalSupportedSensors
		{
			#region Properties

			/// <summary>
			/// External Vision Sensor
			/// </summary>
			internal SensorInfoEx Vision { get; private set; }

			/// <summary>
			/// External ToF Sensor
			/// </summary>
			internal SensorInfoEx ToF { get; private set; }

			#endregion

			private ExternalSupportedSensors()
			{
				// nop.
			}

			/// <summary>
			/// Exceptions are logged and swallowed, so a failing enumeration yields an object with
			/// null properties, which ToSensorType reports as SensorType.None instead of throwing
			/// to the caller.
			/// </summary>
			public static ExternalSupportedSensors DetectExternalSensors(SensorSource source)
			{
				ExternalSupportedSensors result = new ExternalSupportedSensors();
				try
				{
					Sensor[] sensors = source.Sensors;

					result.ToF = GetExternalToFSensorOrDefault(sensors);
					result.Vision = GetExternalVisionSensorOrDefault(sensors);

					_Logger.Info(string.Format("DetectExternalSensors() count of all sensors: {0}. {1} {2}", sensors.Length, result.ToF, result.Vision));
				}
				catch (Exception ex)
				{
					_Logger.Error("DetectExternalSensors() Exception occurred!!", ex);
				}
				return result;
			}

			/// <summary>
			/// Combines the two slots, e.g. ToF present and Vision null gives TofSensor, and both
			/// present gives TofAndVisionSensor.
			/// </summary>
			public SensorType ToSensorType()
			{
				if (ToF != null && Vision != null)
				{
					return SensorType.TofAndVisionSensor;
				}
				else if (ToF != null)
				{
					return SensorType.TofSensor;
				}
				else if (Vision != null)
				{
					return SensorType.VisionSensor;
				}
				else
				{
					return SensorType.None;
				}
			}
		}

		/// <summary>
		/// Onlooker detection is only touched on ADL; IPC3 takes part in camera-feature handling
		/// but skips the onlooker step.
		/// </summary>
		private static bool IsODPlatformSupported
		{
			get
			{
				return PersistentSettings.PlatformType == Contract.ProximitySensor.PlatformType.ADL;
			}
		}

		/// <summary>
		/// Gates whether connecting an external sensor turns off camera-based features.
		/// </summary>
		private static bool IsCameraFeaturePlatformSupported
		{
			get
			{
				return PersistentSettings.PlatformType == Contract.ProximitySensor.PlatformType.ADL
					|| PersistentSettings.PlatformType == Contract.ProximitySensor.PlatformType.IPC3;
			}
		}

		/// <summary>
		/// Detaches only the SensorEnter handler; the OnActivated handlers and the SensorLeave
		/// handler attached during registration stay subscribed.
		/// </summary>
		internal static void DisposeSensorManagerHandlers()
		{
			SensorManager.SensorEnter -= SensorManager_SensorEnter;
			_Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity
				+ " - External Sensor: Disposing all the handlers.");
		}

		/// <summary>
		/// Register for external sensor.
		/// </summary>
		internal static void RegisterForExternalSensor()
		{
			_Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity
						+ " - Registering for external sensor.");
			var source = new SensorSource();
			// Detection catches its own exceptions, so it runs before the try. The source it reads
			// is disposed in the finally block once all the ToF handling below is done.
			var detectedSensors = ExternalSupportedSensors.DetectExternalSensors(source);
			try
			{
				// Find External ToF/Vision/Hybrid Sensor
				PersistentSettings.ExternalSensorType = detectedSensors.ToSensorType();

				// Removing before adding leaves exactly one subscription, even though registration
				// runs again on every connect. Without this, each handler would fire once per
				// registration. The same pattern is used for both OnActivated handlers below.
				SensorManager.SensorEnter -= SensorManager_SensorEnter;
				SensorManager.SensorEnter += SensorManager_SensorEnter;

				Plugin<ProximitySensor>.Instance.OnActivated -= UpdateExternalSensorConnectedState;
				Plugin<ProximitySensor>.Instance.OnActivated += UpdateExternalSensorConnectedState;

				Plugin<ProximitySensor>.Instance.OnActivated -= HandleEnableWithExternalMonitor;
				Plugin<ProximitySensor>.Instance.OnActivated += HandleEnableWithExternalMonitor;


				// Only an external ToF sensor changes the category, the initialized flag and the
				// HID state. A vision-only external sensor just sets ExternalSensorType above.
				if (null != detectedSensors.ToF)
				{
					// SensorLeave is subscribed on the clone returned for events, not on the
					// detected SensorInfoEx itself.
					var externalSensor = detectedSensors.ToF.CloneSensorForEvents();

					externalSensor.SensorLeave -= ExternalSensor_SensorLeave;
					externalSensor.SensorLeave += ExternalSensor_SensorLeave;

					// Set before the slower steps below, so later SensorEnter events for this
					// connect skip registration.
					isExternalSensorInitialized = true;

					// Captured before the update so the annunciator message below can report the
					// transition. For example, Internal becomes Hybrid when an internal sensor
					// exists, and None becomes External when there is none.
					var oldSensorCategory = (SensorCategory)PersistentSettings.SensoryCategory;
					PersistentSettings.SensoryCategory = (PersistentSettings.InternalSensorType == SensorType.None)
						? SensorCategory.External
						// becomes internal and external ToF
						: SensorCategory.Hybrid;

					_Logger.Info(string.Format("{0} - External Sensor {1} is connected to the device. Sensor Type: {2}",
					Plugin<ProximitySensor>.Instance.PluginIdentity,
					externalSensor.SensorId,
					PersistentSettings.SensoryCategory));

					// On ADL only, the plugin state saved by ExternalSensor_SensorLeave (when the last
					// sensor left) is restored. NotSet means nothing was saved.
					if (PersistentSettings.PlatformType == Contract.ProximitySensor.PlatformType.ADL && PersistentSettings.PluginStateUserselection != SettingsValueType.NotSet)
					{
						// PluginStateUserselection is left as it is here, so the same saved value
						// is applied again at each later ADL connect until a leave overwrites it.
						Settings.Settings.State.Value = PersistentSettings.PluginStateUserselection == SettingsValueType.SetToTrue;
					}

					ToastNotifications.ExternalSensorConnectedToast();

					if (ProximitySensor.ClientApplicationName.Equals(Plugin<ProximitySensor>.Instance.MyTorritixAppName))
					{
						UwpClientNotifier.NotifyUwpClientAnnunciator("ExternalSensorConnected");
					}

					// Runs after the state restore above, so the restored State decides whether
					// the HID enable or disable command is sent.
					SetHIDCommandsOnStart();

					// DisableCameraBasedFeatures changes settings only in the Hybrid case with an
					// internal vision sensor; other categories pass through it unchanged.
					if (IsCameraFeaturePlatformSupported && Settings.Settings.State.Value == true)
					{
						DisableCameraBasedFeatures();
					}

					// Runs on the thread pool, so the caller, which may be holding
					// _SensorEventLock, does not wait for the send. Nothing is sent when the
					// category did not change, e.g. Hybrid reconnecting as Hybrid.
					Task.Run(() =>
					{
						if (oldSensorCategory != PersistentSettings.SensoryCategory)
						{
							AnnunciatorNotifications.SendAnnunciatorMessages("SensorCategory", oldSensorCategory.ToString(),
								PersistentSettings.SensoryCategory.ToString());
						}
					});

					// Runs after SensoryCategory has its new value, so the presence subscription
					// is adjusted for the new category.
					_WalkAwayMuteHandler.AdjustPresenceChangedEvent();
				}
			}
			catch (Exception ex)
			{
				_Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity
					+ " - Exception occurred in RegisterForExternalSensorEntry() method.", ex);
			}
			finally
			{
				source.Dispose();
			}
		}

		/// <summary>
		/// Set external sensor HID commands on plugin start if required.
		/// </summary>
		internal static void SetHIDCommandsOnStart()
		{
			// Enable is chosen only when the plugin State is on and wake is enabled; every other
			// combination disables. Both callees compare against IsExternalSensorActive first, so
			// repeated calls send no extra HID command.
			try
			{
				if (Settings.Settings.State.Value)
				{
					if (ProximitySensorConfiguration.HumanPresenceClient.WakeSettings.GetIsEnabled())
					{
						EnableExternalToFSensor();
					}
					else
					{
						DisableExternalToFSensor();
					}
				}
				else
				{
					DisableExternalToFSensor();
				}
			}
			catch (Exception ex)
			{
				_Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity
					+ " - Exception occurred while trying to enable/disable external sensors in SetHIDCommandsOnStart() method.", ex);
			}
		}

		/// <summary>
		/// Enable external sensor.
		/// </summary>
		internal static void EnableExternalToFSensor()
		{
			// IsExternalSensorActive is the cached HID state. A failed enable leaves it false, so
			// a later call tries the command again.
			if (!PersistentSettings.IsExternalSensorActive)
			{
				if (ToggleToFSensor(true))
				{
					_Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity
						+ " - External sensor is enabled successfully using HID commands.");
					// Storing external sensor state
					PersistentSettings.IsExternalSensorActive = true;
				}
				else
				{
					_Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity
					+ " - External sensor is not enabled using HID commands.");
					// Storing external sensor state
					PersistentSettings.IsExternalSensorActive = false;
				}
			}
			else
			{
				_Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity
				+ " - External sensor is already active.");
			}
		}

		/// <summary>
		/// Disable external sensor.
		/// </summary>
		internal static void DisableExternalToFSensor()
		{
			// The cache is set to false whether or not the disable command succeeded, so a later
			// disable call logs "already inactive" and sends nothing.
			if (PersistentSettings.IsExternalSensorActive)
			{
				if (ToggleToFSensor(false))
				{
					_Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity
						+ " - External sensor is disabled successfully using HID commands.");
					// Storing external sensor state
					PersistentSettings.IsExternalSensorActive = false;
				}
				else
				{
					_Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity
						+ " - External sensor is not disabled using HID commands.");
					// Storing external sensor state
					PersistentSettings.IsExternalSensorActive = false;

				}
			}
			else
			{
				_Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity
				+ " - External sensor is already inactive.");
			}
		}

		/// <summary>
		/// Restore user selction for Camera Based Features
		/// </summary>
		internal static void RestoreCameraBasedFeatures_OnRestart()
		{
			// Matches every stored type except TofSensor, including TofAndVisionSensor,
			// VisionSensor and None. RestoreCameraBasedFeatures then acts only for the Internal
			// category with an internal vision sensor.
			if (PersistentSettings.ExternalSensorType != SensorType.TofSensor //Restart scenario with no external ToF sensor
				&& Settings.Settings.State.Value == true)
			{
				RestoreCameraBasedFeatures();
			}
		}

		/// <summary>
		/// Handles the EnableWithExternalMonitor setting.
		/// </summary>
		internal static void HandleEnableWithExternalMonitor()
		{
			try
			{
				_Logger.Debug("Entering HandleEnableWithExternalMonitor method.");

				// With no sensor at all, the setting is left exactly as it is.
				if (Plugin<ProximitySensor>.Instance.SensorType == SensorType.None)
				{
					return;
				}

				lock (_AccessEnableWithExternalMonitorLock)
				{
					var setting = Plugin<ProximitySensor>.Instance.PluginSettings.GetItem("EnableWithExternalMonitor");

					if (setting is null || setting.Metadata is null)
					{
						_Logger.Warn("HandleEnableWithExternalMonitor() End. Skipped due to Setting is not available!!");
						return;
					}

					// A locked setting is never touched, not even to restore a saved value.
					if (setting.Metadata.IsLocked)
					{
						_Logger.Debug("HandleEnableWithExternalMonitor() End. Skipped due to Setting is locked.");
						return;
					}

					int monitorCount = PnPEntityExtensions.GetWmiMonitorCount();
					// With 0 or 1 monitors the setting becomes read-only. With 2 monitors it
					// becomes editable only when the category is Internal, while External, Hybrid
					// or None keep it read-only.
					bool readOnlyToBe = monitorCount <= 1 || PersistentSettings.SensoryCategory != SensorCategory.Internal;

					_Logger.Info($"Current Monitor Count: {monitorCount}, readonly expected: {readOnlyToBe}");

					// When the read-only flag already matches, nothing is written. This makes the
					// method safe to call repeatedly from activation, enter and leave.
					if (setting.Metadata.IsReadOnly == readOnlyToBe)
					{
						_Logger.Debug("HandleEnableWithExternalMonitor() End. Skipped due to already readonly.");
						return;
					}

					// Before locking the setting, the user's value is saved in
					// EnableWithExternalMonitorValue and forced to true. If forcing fails, the
					// method returns before the metadata changes, so the setting stays editable.
					if (readOnlyToBe)
					{
						bool currentValue = Convert.ToBoolean(setting.Value.Invariant);
						PersistentSettings.EnableWithExternalMonitorValue = currentValue;
						_Logger.Debug($"Current Setting Value: {currentValue} will be stored");
						if (!currentValue && !SettingsManager.SetSetting("EnableWithExternalMonitor", true))
						{
							_Logger.Error("HandleEnableWithExternalMonitor() End. Setting EnableWithExternalMonitor to True failed...");
							return;
						}
					}

					bool metadataUpdateFailed = false;

					if (!SettingsManager.SetMetaData(
						"EnableWithExternalMonitor",
						new Contract.Settings.SettingsBaseItemMetadata(isReadOnly: readOnlyToBe)))
					{
						_Logger.Error($"The setting EnableWithExternalMonitor readonly to {readOnlyToBe} failed!!");
						metadataUpdateFailed = true;
					}

					// Unlocking, or a failed lock, writes the saved value back. Example: a user
					// value of false with one monitor is stored and forced to true; later, with
					// two monitors and the Internal category, the setting is unlocked and false is
					// restored.
					if (!readOnlyToBe || metadataUpdateFailed)
					{
						bool savedValue = Convert.ToBoolean(PersistentSettings.EnableWithExternalMonitorValue);
						if (SettingsManager.SetSetting("EnableWithExternalMonitor", savedValue))
						{
							_Logger.Info("The setting value of EnableWithExternalMonitor is restored to previous state.");
						}
						else
						{
							_Logger.Error("The setting EnableWithExternalMonitor is not restored.");
						}
					}

					// Passes the previous and the new read-only flag, which are opposites because
					// an unchanged flag returned earlier. The message is sent even when the
					// metadata update failed.
					Task.Run(() =>
					{
						AnnunciatorNotifications.SendAnnunciatorMessages("EnableWithExternalMonitor", !readOnlyToBe, readOnlyToBe);
					});
				}
			}
			catch (Exception ex)
			{
				_Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity
					+ " - Exception occurred in HandleEnableWithExternalMonitor method.", ex);
			}

			_Logger.Debug("HandleEnableWithExternalMonitor() End.");
		}

		/// <summary>
		/// Toggles the ToF sensor.
		/// </summary>
		/// <param name="isEnable">
		/// If set to <c>true</c> is enable.
		/// </param>
		/// <returns>
		/// <c>true</c>, if the ToF sensor was toggled, <c>false</c> otherwise.
		/// </returns>
		internal static bool ToggleToFSensor(bool isEnable)
		{
			try
			{
				Guid? sensorGuid = null;
				// Exceptions from the lookup are rethrown there and end in this method's catch,
				// which returns false.
				Dictionary<SensorType, Guid> sensorList = GetExternalSensorGuid();
				if (null != sensorList && sensorList.Count > 0)
				{
					_Logger.Debug(string.Format("{0} - External Sensor count {1}.",
						Plugin<ProximitySensor>.Instance.PluginIdentity,
						sensorList.Count));

					// Dictionary keys are unique, so this loop assigns at most once.
					foreach (KeyValuePair<SensorType, Guid> item in sensorList.Where(item => item.Key.Equals(SensorType.TofSensor)))
					{
						sensorGuid = item.Value;

						_Logger.Debug(string.Format("{0} - External Sensor Id: {1}.",
							Plugin<ProximitySensor>.Instance.PluginIdentity,
							sensorGuid));
					}

					// A list holding only a vision entry leaves sensorGuid null and falls through
					// to the final return false.
					if (sensorGuid.HasValue && sensorGuid != Guid.Empty)
					{
						// Returns true only when the HID command reports success; the callers
						// update IsExternalSensorActive from this result.
						if (SensorManager.HandleSensorWithHidCommands(isEnable, sensorGuid.Value))
						{
							_Logger.Info((isEnable
								? string.Format("{0} - External Sensor {1} is enabled internally using HID commands.",
									Plugin<ProximitySensor>.Instance.PluginIdentity,
									sensorGuid)
								: string.Format("{0} - External Sensor {1} is disabled internally using HID commands.",
									Plugin<ProximitySensor>.Instance.PluginIdentity,
									sensorGuid)));
							return true;
						}
						else
						{
							_Logger.Info(string.Format("{0} - External Sensor {1} is not enabled/disabled internally using HID commands.",
							Plugin<ProximitySensor>.Instance.PluginIdentity,
							sensorGuid));
							return false;
						}
					}
				}
				else
				{
					_Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity
						+ " - No external sensor is connected or available.");
					return false;
				}
			}
			catch (Exception ex)
			{
				_Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity
					+ " - Exception occurred in ToggleToFSensor() method.", ex);
			}
			return false;
		}

		/// <summary>
		/// Gets the external sensor guid.
		/// </summary>
		/// <returns>
		/// The external sensor guid.
		/// </returns>
		private static Dictionary<SensorType, Guid> GetExternalSensorGuid()
		{
			Dictionary<SensorType, Guid> externalSensors = new Dictionary<SensorType, Guid>();
			try
			{
				// Starts empty, so a COMException during enumeration leaves no sensors and the
				// method returns an empty dictionary.
				Sensor[] sensors = new Sensor[0];
				try
				{
					sensors = SensorManager.GetSensorsByCategory(SensorCategories.All);

					_Logger.Info(string.Format("{0} - Count of Custom Sensors: {1}",
						Plugin<ProximitySensor>.Instance.PluginIdentity,
						sensors.Length));
				}
				catch (System.Runtime.InteropServices.COMException ex)
				{
					_Logger.Warn(Plugin<ProximitySensor>.Instance.PluginIdentity
						+ " - Exception occurred while finding custom category sensors.", ex);
				}

				if (null != sensors)
				{
					// Events are switched off on each enumerated sensor; only their ids are read
					// afterwards.
					sensors.ToList().ForEach(x => x.DisableEvents());
				}

				// The first external sensor with the vision HID usage is taken; any further
				// matches are ignored.
				Sensor visionSensor = sensors.Where(sensorProp => sensorProp.SensorConnectionType == SensorInfoEx.ExternalConnectionType)
						.FirstOrDefault(customSensor => customSensor.HIDUsage == SensorInfoEx.VisionHidUsage);

				if (null != visionSensor)
				{
					_Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity
						+ " - External Sensor with vision capability was found.");
					externalSensors.Add(SensorType.VisionSensor, visionSensor.SensorId);
				}
				else
				{
					_Logger.Debug(Plugin<ProximitySensor>.Instance.PluginIdentity
						+ " - External Sensor with vision capability was not found.");
				}

				// Unlike GetExternalToFSensorOrDefault, this lookup has no device-path check, so
				// any external sensor with the ToF usage matches.
				Sensor tofSensor = sensors.Where(sensorProp => sensorProp.SensorConnectionType == SensorInfoEx.ExternalConnectionType)
					.FirstOrDefault(y => y.HIDUsage == SensorInfoEx.ToFHidUsage);

				if (null != tofSensor)
				{
					_Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity
						+ " - External Sensor with ToF capability was found.");
					externalSensors.Add(SensorType.TofSensor, tofSensor.SensorId);
				}
				else
				{
					_Logger.Debug(Plugin<ProximitySensor>.Instance.PluginIdentity
						+ " - External Sensor with ToF capability was not found.");
				}
			}
			catch (Exception ex)
			{
				_Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity
					+ " - Exception occurred in GetExternalSensorGuid() method.", ex);
				// Rethrown after logging; ToggleToFSensor catches it and reports the toggle as
				// failed.
				throw;
			}
			return externalSensors;
		}

		/// <summary>
		/// External sensor disconnected.
		/// </summary>
		/// <param name="sensor">Proximity</param>
		/// <param name="sensorId">Item</param>
		private static void ExternalSensor_SensorLeave(Sensor sensor, Guid sensorId)
		{
			_Logger.Info(string.Format("{0} - External Sensor disconnected and {1}.",
				Plugin<ProximitySensor>.Instance.PluginIdentity,
				Plugin<ProximitySensor>.Instance.ProximityPluginState));

			// Declared outside the lock so the values can be used for the annunciator message
			// after the lock is released.
			SensorCategory categoryBefore = SensorCategory.None;
			SensorCategory categoryAfter = SensorCategory.None;
			lock (_SensorEventLock)
			{
				// Cleared so the next SensorEnter runs full registration again.
				isExternalSensorInitialized = false;

				categoryBefore = PersistentSettings.SensoryCategory;

				// When no internal sensor remains, the plugin is switched off and its previous
				// state is saved in PluginStateUserselection. RegisterForExternalSensor restores
				// it on ADL at the next connect.
				if (PersistentSettings.InternalSensorType == SensorType.None)
				{
					bool oldState = Settings.Settings.State.Value;
					Settings.Settings.State.Value = false;
					PersistentSettings.PluginStateUserselection = oldState ? SettingsValueType.SetToTrue : SettingsValueType.SetToFalse;
					PersistentSettings.SensoryCategory = SensorCategory.None;
				}
				else
				{
					// An internal sensor remains, so the category falls back from Hybrid to
					// Internal and the plugin State is kept.
					PersistentSettings.SensoryCategory = SensorCategory.Internal;
				}
				categoryAfter = PersistentSettings.SensoryCategory;

				_Logger.Info(string.Format("{0} - External Sensor {1} is disconnected. Sensor Type: {2}.",
						Plugin<ProximitySensor>.Instance.PluginIdentity,
						sensorId,
						PersistentSettings.SensoryCategory));

				// Runs after the category update so each call sees the new value. For example,
				// with two monitors and the Internal category the monitor setting is unlocked, and
				// ExternalSensorConnected is written as false.
				DisableExternalToFSensor();
				HandleEnableWithExternalMonitor();
				UpdateExternalSensorConnectedState();

				// Restoring changes settings only when the category is now Internal with an
				// internal vision sensor; in other cases the call only logs.
				if (IsCameraFeaturePlatformSupported || Settings.Settings.State.Value == true)
				{
					RestoreCameraBasedFeatures();
				}

				// Find External ToF/Vision/Hybrid Sensor
				PersistentSettings.ExternalSensorType = GetExternalSensorType();
			}

			// Called after the lock is released, with the category already final.
			_WalkAwayMuteHandler.AdjustPresenceChangedEvent();
			AnnunciatorNotifications.SendAnnunciatorMessages("SensorCategory", categoryBefore.ToString(), categoryAfter.ToString());

			if (ProximitySensor.ClientApplicationName.Equals(Plugin<ProximitySensor>.Instance.MyTorritixAppName))
			{
				UwpClientNotifier.NotifyUwpClientAnnunciator("ExternalSensorDisconnected");
			}
		}

		/// <summary>
		/// External ToF sensor entry.
		/// </summary>
		/// <param name="sensor">Proximity</param>
		/// <param name="state">State</param>
		private static void SensorManager_SensorEnter(Sensor sensor, SensorState state)
		{
			_Logger.Debug(string.Format("{0} - External Sensor initialized and sensor state is {1} and {2}.",
				Plugin<ProximitySensor>.Instance.PluginIdentity, state, Plugin<ProximitySensor>.Instance.ProximityPluginState.State));

			// SensorEnter can fire more than once for one connect. The lock plus the
			// isExternalSensorInitialized flag let only the first event run registration; later
			// events skip straight to the connected-state update. ExternalSensor_SensorLeave takes the same
			// lock and clears the flag, so enter and leave handling never overlap.
			lock (_SensorEventLock)
			{
				if (!isExternalSensorInitialized)
				{
					_Logger.Debug(Plugin<ProximitySensor>.Instance.PluginIdentity
					+ " - External Sensor about to initialize the sensor");

					// A fixed two-second wait before detection. It is held inside the lock, so a
					// leave event arriving meanwhile waits until registration finishes.
					Thread.Sleep(2000);

					RegisterForExternalSensor();

					// Runs after registration so the read-only decision sees the new External or
					// Hybrid category.
					HandleEnableWithExternalMonitor();
				}
			}
			// Runs outside the lock on every enter event, including those that skipped
			// registration.
			UpdateExternalSensorConnectedState();
		}

		/// <summary>
		/// Disable camera based features.
		/// </summary>
		private static void DisableCameraBasedFeatures()
		{
			_Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity
					+ " - External Sensor connected so disabling camera based features");

			try
			{
				// Acts only when an external ToF sensor joins an internal vision-capable sensor.
				// The current user choices are saved in the Userselection slots before the
				// features are switched off, so RestoreCameraBasedFeatures can bring them back.
				if (PersistentSettings.SensoryCategory == SensorCategory.Hybrid
					&& (PersistentSettings.InternalSensorType == SensorType.VisionSensor
					|| PersistentSettings.InternalSensorType == SensorType.TofAndVisionSensor))
				{
					if (IsODPlatformSupported)
					{
						PersistentSettings.OnLookerUserselection = BoolToSettingValueTypeConverter(PersistentSettings.IsOnlookerEnabledByUser);
						ProximitySensorConfiguration.HumanPresenceClient.OnLookerDetectionSettings.SetIsEnabled(false);
					}

					PersistentSettings.AdaptiveDimmingUserselection = BoolToSettingValueTypeConverter(PersistentSettings.IsAdaptiveDimmingEnabledByUser);

					// Privacy is saved only into an empty slot, so a repeated disable does not
					// replace the first saved value with the already-disabled one. The onlooker
					// and adaptive-dimming slots are overwritten on each call.
					if (PersistentSettings.PrivacyEnabledUserselection == SettingsValueType.NotSet)
					{
						PersistentSettings.PrivacyEnabledUserselection = BoolToSettingValueTypeConverter(PersistentSettings.PrivacyEnabledCache);
					}
					ProximitySensorConfiguration.HumanPresenceClient.AdaptiveDimmingSettings.SetIsEnabled(false);
					ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.SetPrivacyEnabled(false);
				}
			}
			catch (Exception ex)
			{
					_Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity +
					" - Some error occurred on DisableCameraBasedFeatures().", ex);
			}
		}

		/// <summary>
		/// Restores the camera based features.
		/// </summary>
		private static void RestoreCameraBasedFeatures()
		{
			_Logger.Info(Plugin<ProximitySensor>.Instance.PluginIdentity
				+ " - External Sensor disconnected so enabling camera based features");

			try
			{
				// Runs only once the category is back to Internal with an internal vision sensor.
				// Each slot is applied, then reset to NotSet, so a saved choice is restored only
				// once.
				if (PersistentSettings.SensoryCategory == SensorCategory.Internal
							&& (PersistentSettings.InternalSensorType == SensorType.VisionSensor
							|| PersistentSettings.InternalSensorType == SensorType.TofAndVisionSensor))
				{

					if (PersistentSettings.OnLookerUserselection != SettingsValueType.NotSet)
					{
						PersistentSettings.IsOnlookerEnabledByUser = SettingValueTypeToBoolConverter(PersistentSettings.OnLookerUserselection);
						PersistentSettings.OnLookerUserselection = SettingsValueType.NotSet;
						Plugin<ProximitySensor>.Instance.RefreshOnlookerState();
					}

					if (PersistentSettings.AdaptiveDimmingUserselection != SettingsValueType.NotSet)
					{
						PersistentSettings.IsAdaptiveDimmingEnabledByUser = SettingValueTypeToBoolConverter(PersistentSettings.AdaptiveDimmingUserselection);
						PersistentSettings.AdaptiveDimmingUserselection = SettingsValueType.NotSet;
						Plugin<ProximitySensor>.Instance.RefreshAdaptiveDimmingState();
					}

					if (PersistentSettings.PrivacyEnabledUserselection != SettingsValueType.NotSet)
					{
						ProximitySensorConfiguration.HumanPresenceClient.ApplicationSettings.SetPrivacyEnabled(
							SettingValueTypeToBoolConverter(PersistentSettings.PrivacyEnabledUserselection));
						PersistentSettings.PrivacyEnabledUserselection = SettingsValueType.NotSet;
					}
				}
			}
			catch(Exception ex)
			{
				_Logger.Error(Plugin<ProximitySensor>.Instance.PluginIdentity +
				" - Some error occurred on RestoreCameraBasedFeatures().", ex);
			}
		}

		/// <summary>
		/// Bool to SettingValueType converter.
		/// </summary>
		private static SettingsValueType BoolToSettingValueTypeConverter(bool? pValue)
		{
			// Maps null to NotSet, true to SetToTrue and false to SetToFalse, so an unknown user
			// value stays distinguishable from an explicit false.
			if (!pValue.HasValue)
			{
				return SettingsValueType.NotSet;
			}

			else if (pValue == true)
			{
				return SettingsValueType.SetToTrue;
			}

			return SettingsValueType.SetToFalse;
		}

		/// <summary>
		/// SettingValueType to Bool converter.
		/// </summary>
		private static bool SettingValueTypeToBoolConverter(SettingsValueType pSettingsValueType)
		{
			// Both NotSet and SetToFalse give false; callers check for NotSet before converting.
			return (pSettingsValueType == SettingsValueType.SetToTrue);
		}

		/// <summary>
		/// Gets the type of the external sensor.
		/// </summary>
		private static SensorType GetExternalSensorType()
		{
			// Uses a fresh source for each call, disposed by the using block, so the type reflects
			// the sensors present after the disconnect.
			using (var source = new SensorSource())
			{
				return ExternalSupportedSensors.DetectExternalSensors(source).ToSensorType();
			}
		}

		/// <summary>
		/// Updates persistent setting for ExternalSensorConnected based on 
		/// SensoryCategory (External/Hybrid)
		/// </summary>
		private static void UpdateExternalSensorConnectedState()
		{
			// External and Hybrid count as connected; Internal and None give false.
			bool connected =
				PersistentSettings.SensoryCategory == SensorCategory.External ||
				PersistentSettings.SensoryCategory == SensorCategory.Hybrid;

			var result = SettingsManager.SetSetting<bool>("ExternalSensorConnected", connected);
			_Logger.Info($"{nameof(UpdateExternalSensorConnectedState)}() connected: {connected}, result: {result} ");
		}

		#region Platform Capability

		/// <summary>
		/// Gets the external sensor or default.
		/// </summary>
		/// <returns>The external sensor or default.</returns>
		/// <param name="sensors">Sensors.</param>
		public static SensorInfoEx GetExternalToFSensorOrDefault(Sensor[] sensors)
		{
			try
			{
				// Requires the ToF HID usage and a device path containing that substring. The path
				// is compared in upper case, so case differences do not matter. Any exception is
				// logged and gives null.
				Sensor externalToFSensor = sensors
						.Where(sensorProp => sensorProp.SensorConnectionType == SensorInfoEx.ExternalConnectionType)
						.FirstOrDefault
						(customSensor =>
						 customSensor.HIDUsage == SensorInfoEx.ToFHidUsage
						 && customSensor.SensorDevicePath.ToUpperInvariant().Contains("413C"));

				if (null != externalToFSensor)
				{
					return SensorInfoEx.CreateExternalToFSensor(externalToFSensor);
				}
			}
			catch (Exception ex)
			{
				_Logger.Warn("GetExternalToFSensorOrDefault Exception occurred!!", ex);
			}
			return null;
		}

		/// <summary>
		/// Gets the external vision sensor or default.
		/// </summary>
		/// <returns>The external vision sensor.</returns>
		/// <param name="sensors">Sensors.</param>
		public static SensorInfoEx GetExternalVisionSensorOrDefault(Sensor[] sensors)
		{
			try
			{
				// Takes the first external sensor with the vision usage and has no device-path
				// check, unlike the ToF lookup above.
				Sensor externalVisionSensor = sensors
					.Where(sensorProp => sensorProp.SensorConnectionType == SensorInfoEx.ExternalConnectionType)
					.FirstOrDefault(customSensor => customSensor.HIDUsage == SensorInfoEx.VisionHidUsage);

				if (null != externalVisionSensor)
				{
					return SensorInfoEx.CreateExternalVisionSensor(externalVisionSensor);
				}
			}
			catch (Exception ex)
			{
				_Logger.Warn("GetExternalVisionSensorOrDefault() Exception occurred!!", ex);
			}
			return null;
		}
		#endregion
	}
}
