/*
 * Tracks one Bluetooth sensor and moves its logged samples from the device into the local database
 * and on to the server. Update is fed each advertisement: it refreshes signal values, the key and
 * the clock offset, flags a suspected sensor clock reset and moves the collector state toward
 * Found. Collect then connects, may push a firmware image, reads the hardware address and key, and
 * replays records from a chosen start time. GetSyncBatch and BatchSynced page stored records to
 * the sender, and TrySyncWithServer reconciles local positions with the server's last time. All
 * these paths share the lastRecord, lastSent and nextToSend positions, and state changes raise
 * PropertyChanged for listeners.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using HiveBluetooth;
using HiveGateway.Extensions;
using HiveGateway.Models;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;

namespace HiveGateway.Services
{
	/// <summary>
	/// Binds one stored sensor row (db) to its live Bluetooth state; property changes go through
	/// SetProperty or FireChanged so a PropertyChanged listener sees them.
	/// </summary>
	public class Sensor : INotifyPropertyChanged
	{
		/// <summary>
		/// Used by FinishedCommunicationProperly as one of the states that keep
		/// CloseConnectionAsync from marking the sensor Finished.
		/// </summary>
		private const CollectorState StateAfterFail = CollectorState.Failed;
		/// <summary>
		/// During a firmware upload, every tenth chunk counted back from the last one is sent with
		/// an acknowledged write; the rest are sent without response.
		/// </summary>
		private const int WriteSyncPeriod = 10;
		/// <summary>
		/// Collect wraps each of its service, characteristic and read calls in TimeoutAfter with
		/// this value.
		/// </summary>
		public const int BtOperationTimeoutMs = 10000;

		private Models.Sensor db;
		/// <summary>
		/// Log entries wait here until FlushLog writes them in a single InsertAll. Log,
		/// LogBluetooth and LogBluetoothCleanup only append to the list.
		/// </summary>
		private List<SensorLog> logs = new List<SensorLog>();
		/// <summary>
		/// lastRecord is the newest record collected and lastSent the newest one the server
		/// accepted. nextToSend is the oldest record still unsent, or null when nothing is waiting.
		/// </summary>
		private SensorRecord lastRecord;
		private SensorRecord lastSent;
		private SensorRecord nextToSend;
		/// <summary>
		/// Set after a finished audio recording; LastSent uses it only when lastSent is null.
		/// </summary>
		private DateTime? lastAudioRecordedTime;
		/// <summary>
		/// Slot in btIndexMap plus one; 0 means this sensor holds no slot.
		/// </summary>
		private int btIndex;
		/// <summary>
		/// Shared by every Sensor instance and guarded by a lock on itself. Slot i is handed out as
		/// index i + 1, so the indexes run from 1 to 255.
		/// </summary>
		private static System.Collections.BitArray btIndexMap = new System.Collections.BitArray(255);
		/// <summary>
		/// The last sample advertisement, kept so Collect can connect with ConnectPatternAsync.
		/// Update clears it on every advert, and only a sample advert sets it again.
		/// </summary>
		private IBleAdvertisement connectReference;
		/// <summary>
		/// Set when Update suspects a sensor clock reset and has wiped the in-memory positions.
		/// Collect then replays from time 0 and clears the flag when the end marker arrives.
		/// </summary>
		private bool _resetMaybeOccured;
		/// <summary>
		/// Key/value pairs gathered across Update, Collect, GetSyncBatch and TrySyncWithServer and
		/// attached to analytics events. Update clears it on each sample advert that carries a
		/// time.
		/// </summary>
		private readonly Dictionary<string, string> _analyticLogs = new Dictionary<string, string>();
		/// <summary>
		/// The larger of the server's last time and lastRecord's time, captured when a reset is
		/// suspected. If the newest replayed record is still below it, the reset is confirmed.
		/// </summary>
		private uint _lastRecordTimeAtConnect;
		private int _upgradeProgress;
		private CollectorState _collectorState = CollectorState.Searching;
		/// <summary>
		/// TickCount at the last state change, read by SameStateMilliseconds.
		/// </summary>
		private int _stateChange = Environment.TickCount;
		private IBleConnection _connection;
		/// <summary>
		/// True while TrySyncWithServer has a server request in flight; other callers wait for it
		/// to clear.
		/// </summary>
		private bool _syncing;

		public string LastServerTime { get; set; } = "...";

		public Sensor(SensorManager owner, Models.Sensor db, SensorRecord lastRecord, SensorRecord lastSent, SensorRecord nextToSend)
		{
			this.Owner = owner;
			this.db = db;
			this.lastRecord = lastRecord;
			this.lastSent = lastSent;
			this.nextToSend = nextToSend;
			// If the row has no address and the platform is not iOS, the address is built from the
			// Guid. Skipping the first 10 of its 16 bytes leaves 6, which are reversed, so bytes
			// 10..15 become an address ordered 15..10. The value is written into db here but not
			// saved.
			Address = db.Address;
			if (Address == null && GuidIsAddress)
			{
				Address = db.Address = Guid.ToByteArray().Skip(10).Reverse().ToArray();
			}
		}

		/// <summary>
		/// On iOS the Guid is not used as a hardware address, so Address stays null until Collect
		/// reads it from the System ID characteristic.
		/// </summary>
		private static bool GuidIsAddress => Xamarin.Forms.Device.RuntimePlatform != Xamarin.Forms.Device.iOS;

		/// <summary>
		/// Fallback name that TryUpdateName uses when the server gives a blank name.
		/// </summary>
		internal static string GetDefaultName(SensorType type)
		{
			return type == SensorType.Internal ? "Hive Heart" : type == SensorType.External ? "Hive Scale" : "Unknown Sensor";
		}

		public SensorManager Owner { get; private set; }

		public IBleDevice Device { get; private set; }

		public SensorInfo Info { get; private set; }

		public int? Rssi { get; private set; }

		public int? TxPower { get; private set; }

		public byte[] Address { get; private set; }

		public bool HasAddress => Address != null;

		public byte[] Key => db.Key;

		public string KeyText => Key.ToHexString();

		/// <summary>
		/// A key counts only when it is exactly 16 bytes long, the same length Collect accepts from
		/// the config characteristic.
		/// </summary>
		public bool HasKey => Key != null && Key.Length == 16;

		public bool NullKey => HasKey && Key.All(b => b == 0);

		/// <summary>
		/// Record times are on the sensor's clock. Adding TimeOffset, which Update sets, moves them
		/// onto the scan clock before ToDateTime converts them; a null record yields null.
		/// </summary>
		public DateTime? LastData => (lastRecord?.Time + db.TimeOffset).ToDateTime();

		/// <summary>
		/// Falls back to the time of the last audio recording when no record has been sent.
		/// </summary>
		public DateTime? LastSent => (lastSent?.Time + db.TimeOffset).ToDateTime()?? lastAudioRecordedTime;

		public DateTime? NextToSend => (nextToSend?.Time + db.TimeOffset).ToDateTime();

		public long TimeOffset => db.TimeOffset;

		public string Name => db.Name;

		public SensorType Type => db.Type;

		public byte ClassByte => db.ClassByte;

		public byte TypeByte => db.TypeByte;

		public string TypeString => Type.ToDisplayString();

		public string Header => $"{Name} ({Type})";

		public SensorData Data { get; private set; }

		public bool IsCollecting { get; private set; }

		public Guid Guid => db.Guid;

		public FirmwareVersion FirmwareVersion { get; set; }

		public byte[] ProductId { get; set; }

		public DateTime? LastSensorSyncTime { get; private set;  }

		public CollectorState CollectorState
		{
			get { return _collectorState; }
			set
			{
				// Only a real change resets the timer and refreshes CollectorStateDisplay, which
				// depends on the state.
				if (SetProperty(ref _collectorState, value))
				{
					_stateChange = Environment.TickCount;
					FireChanged(nameof(CollectorStateDisplay));
				}
			}
		}

		/// <summary>
		/// Milliseconds since the last state change, measured with Environment.TickCount.
		/// </summary>
		public int SameStateMilliseconds => Environment.TickCount - _stateChange;

		/// <summary>
		/// In these idle states no connection work is under way.
		/// </summary>
		public bool IsIdle => _collectorState == CollectorState.Searching || _collectorState == CollectorState.Finished || _collectorState == CollectorState.Timeout || _collectorState == CollectorState.Failed;

		private int UpgradeProgress
		{
			get { return _upgradeProgress; }
			// Progress is part of the display text, so a change here also refreshes
			// CollectorStateDisplay.
			set { if (SetProperty(ref _upgradeProgress, value)) FireChanged(nameof(CollectorStateDisplay)); }
		}

		/// <summary>
		/// The translated state text is used as a format string, with progress as argument {0}. For
		/// example, a text containing "{0}%" shows 45% at progress 45.
		/// </summary>
		public string CollectorStateDisplay => string.Format(EnumTranslator.Translate(_collectorState), _upgradeProgress);

		public override string ToString()
		{
			// Shows the address as hex when it is known, otherwise the Guid.
			return Address?.ToHexString(true, true) ?? Guid.ToString() ?? "";
		}

		/// <summary>
		/// Moves an idle sensor back into the cycle. Finished goes back to Found, and Timeout or
		/// Failed go back to Searching to wait for a new advert. Any other state is left alone and
		/// false is returned.
		/// </summary>
		internal bool Retry()
		{
			switch (this.CollectorState)
			{
				case CollectorState.Finished:
					this.CollectorState = CollectorState.Found;
					return true;
				case CollectorState.Timeout:
				case CollectorState.Failed:
					this.CollectorState = CollectorState.Searching;
					return true;
				default:
					return false;
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// A null property name signals that any property may have changed.
		/// </summary>
		internal void FireChanged(string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		internal bool SetProperty<T>(ref T property, T newValue, [CallerMemberName] string propertyName = null)
		{
			// Compares with the default equality for T, so an unchanged value raises no event; the
			// caller's member name becomes the event's property name.
			if (EqualityComparer<T>.Default.Equals(property, newValue)) return false;
			property = newValue;
			FireChanged(propertyName);
			return true;
		}

		/// <summary>
		/// Called for each received advert. scanTime is the scan clock value when the advert was
		/// received, and data is the parsed payload, which may be null.
		/// </summary>
		public void Update(IBleAdvertisement ad, long scanTime, AdvertisementData data)
		{
			bool changed = false;
			bool needsSave = false;
			int rssi = ad.Rssi, txPower = ad.TxPower;
			// Cleared first, so only a sample advert (the last branch below) leaves a connect
			// reference for Collect.
			connectReference = null;

			string type;

			// Signal values only mark the sensor as changed; they are never saved to the database.
			if (Rssi != rssi)
			{
				Rssi = rssi;
				changed = true;
			}
			if (TxPower != txPower)
			{
				TxPower = txPower;
				changed = true;
			}
			if (data != null && Type != data.Type)
			{
				db.Type = data.Type;
				needsSave = true;
			}

			// An advert with no parsed payload is treated as DFU mode. The state is not overridden
			// while collecting or upgrading.
			if (data == null)
			{
				type = "DFU";
				if (!IsCollecting && CollectorState != CollectorState.Upgrading)
				{
					CollectorState = CollectorState.DFU;
				}
			}
			else if (data.IsKey)
			{
				type = "KEY";
				// A key advert replaces the stored key only when its bytes differ.
				if (!db.Key.ArrayEquals(data.Payload))
				{
					db.Key = data.Payload;
					needsSave = true;
				}
			}
			else
			{
				type = "SMP";
				connectReference = ad;
				if (!object.Equals(Data, data.SensorData))
				{
					Data = data.SensorData;
					changed = true;
				}

				uint? time = data.SensorData.Time;

				// A sample without a time returns here, which also skips the save, the change
				// event and the Found transition below.
				if (!time.HasValue) return;

				// The advert time plus its age gives the sensor clock now. For example, time 500,
				// age 3 and scanTime 10503 give sensorTime 503 and offset 10000.
				uint sensorTime = time.Value + data.Age;
				long newOffset = scanTime - sensorTime;

				// A difference of 1 is ignored, so small jitter between adverts does not cause a
				// save on every advert.
				if (Math.Abs(db.TimeOffset - newOffset) > 1)
				{
					Log($"TimeOffset {db.TimeOffset} => {newOffset} sensor: {sensorTime}");
					db.TimeOffset = newOffset;
					needsSave = true;
				}

				_analyticLogs.Clear();

				// Reset detection needs a known last time, taken from the server Info or from the
				// newest local record.
				if (Info?.LastTime != null || lastRecord != null)
				{
					// The larger of the two is the furthest point known. If the sensor clock is
					// more than 3600 behind it, for example last 10000 and sensor 5000, the sensor
					// clock is taken to have restarted.
					_lastRecordTimeAtConnect = Math.Max(Info?.LastTime ?? 0, lastRecord?.Time ?? 0);

					// reset detect
					if (_lastRecordTimeAtConnect > sensorTime && _lastRecordTimeAtConnect - sensorTime > 3600)
					{
						_analyticLogs["a"] = data.Age.ToString();
						_analyticLogs["sT"] = sensorTime.ToString();
						_analyticLogs["lR"] = _lastRecordTimeAtConnect.ToString();

						Log($"SENSOR TIME APPARENTLY RESET, Current time {sensorTime} < lastRecord {lastRecord?.Time} | lastServer {Info?.LastTime}");

						// History is dropped only when nothing waits to be sent: nextToSend is
						// null and the last sent record equals the last collected one. Clearing
						// lastRecord and lastSent makes the next Collect replay from 0, and
						// LastRecordTimeAtConnect is saved so GetSyncBatch can match it against
						// the server.
						if (nextToSend == null && lastSent?.Time == lastRecord?.Time)
						{
							db.LastRecordTimeAtConnect = _lastRecordTimeAtConnect;
							needsSave = true;
							_resetMaybeOccured = true;

							Log($"Resetting sync history");
							LogAnalytics("ResetMaybe", _analyticLogs);

							lastRecord = null;
							lastSent = null;
						}
						else
						{
							Log($"Not resetting, there is still data to be sent");
							LogAnalytics("ResetCancelled", _analyticLogs);
						}
					}
				}
			}

			if (changed || needsSave)
			{
				if (needsSave)
				{
					SensorDb.Connection.Update(db);
				}

				// Adverts are not logged while the state is Finished, DFU or Upgrading.
				if (!(CollectorState == CollectorState.Finished || CollectorState == CollectorState.DFU || CollectorState == CollectorState.Upgrading))
				{
					Log($"{type} advert @ {scanTime}, tx_power {txPower}, rssi {rssi}");
				}

				FireChanged();
			}

			// Outside a collection, an advert moves Searching, Timeout, Upgrading or Failed to
			// Found. Other states, such as Finished or DFU, are kept.
			if (!IsCollecting)
			{
				switch (CollectorState)
				{
					case CollectorState.Searching:
					case CollectorState.Timeout:
					case CollectorState.Upgrading:
					case CollectorState.Failed:
						CollectorState = CollectorState.Found;
						break;
				}
			}
		}

		/// <summary>
		/// Completes a confirmed clock reset. It stores the payload length for the placeholder
		/// record that GetSyncBatch sends, flags the reset, and deletes every stored record of this
		/// sensor before Collect inserts the new batch.
		/// </summary>
		private void FinishReset(int dataLength)
		{
			db.DataLength = dataLength;
			db.ResetOccured = true;
			SensorDb.Connection.Update(db);
			SensorDb.Connection.Execute("DELETE FROM [SensorRecord] WHERE [SensorID] = ?", db.ID);
		}

		public void UpdateDevice(IBleDevice device)
		{
			Device = device;
		}

		/// <summary>
		/// Loads server info if it is missing; TrySyncWithServer may still leave Info null after an
		/// error or without an address. A changed name is then saved, with the type default
		/// standing in for a blank one.
		/// </summary>
		public async Task TryUpdateName()
		{
			if (Info == null)
			{
				await TrySyncWithServer();
			}

			if (Info == null) return;

			string newName = Info.Name;

			if (string.IsNullOrWhiteSpace(newName))
			{
				newName = GetDefaultName(Type);
			}
            
			if (Name != newName)
			{
				db.Name = newName;
				SensorDb.Connection.Update(db);
				FireChanged(nameof(Name));
			}
		}

		public void StartConfiguring()
		{
			this.CollectorState = CollectorState.Configuring;
		}

		/// <summary>
		/// Uses the connection that Collect left open; with none, the null access is caught and the
		/// method returns null with state Failed. It writes a 6-byte config (1, length, then gain
		/// as 4 BitConverter bytes) and gathers notification payloads until an empty one arrives.
		/// </summary>
		public async Task<byte[]> TryRecordAudioAsync(byte length, int gain)
		{
			try
			{
				var services = (await _connection.GetServicesAsync()).ToDictionary(s => s.Uuid);
				if (!services.TryGetValue(Guids.svcHive, out var svcHive))
				{
					CollectorState = CollectorState.Failed;
					return null;
				}
				var characteristics = (await svcHive.GetCharacteristicsAsync()).ToDictionary(ch => ch.Uuid);
                if (!characteristics.TryGetValue(Guids.chAudio, out var characteristicAudio))
                {
                    CollectorState = CollectorState.Failed;
                    return null;
                }

                List<byte> configRecord = new List<byte>();
                configRecord.Add(1);
                configRecord.Add(length);
                configRecord.AddRange(BitConverter.GetBytes(gain));
                await characteristicAudio.WriteWithoutResponseAsync(configRecord.ToArray());
                var notificationStream = characteristicAudio.Notifications();
                using (MemoryStream stream = new MemoryStream())
                {
                    var taskSource = new TaskCompletionSource<byte[]>();
                    bool ended = false;
                    // The ended flag ignores packets after the empty end packet has completed the
                    // task. An error completes the task with the bytes gathered so far rather than
                    // faulting it.
                    using (notificationStream.Subscribe(data =>
                    {
                        if (ended) return;
                        if (!data.Any())
                        {
                            ended = true;
                            taskSource.SetResult(stream.ToArray());
                            return;
                        }
                        stream.Write(data, 0, data.Length);
                    }, exception =>
                    {
                        if (ended) return;
                        CollectorState = CollectorState.Failed;
                        taskSource.SetResult(stream.ToArray());
                    }))
                    {
                        var result = await taskSource.Task;
                        this.lastAudioRecordedTime = DateTime.Now;
                        return result;
                    }
                }
			}
			catch
			{
				this.CollectorState = CollectorState.Failed;
				return null;
			}
		}

		/// <summary>
		/// Runs one collection cycle: connect, an optional firmware step, address and key reads,
		/// then the log replay. IsCollecting stays true until CloseConnectionAsync runs. The
		/// finally block closes the link unless the cycle ended in WaitingForConfiguration and the
		/// owner reports a sender available.
		/// </summary>
		public async Task Collect()
		{
			IBleDevice device = this.Device;

			this.IsCollecting = true;
			this.CollectorState = CollectorState.FetchingFromServer;

			try
			{
				this.CollectorState = CollectorState.Connecting;
				this.LogBluetoothInit();
				int connectRetry = 0;
				while (this._connection == null)
				{
					if (this.connectReference != null)
					{
						this._connection = await device.ConnectPatternAsync(connectReference, 5000, 300, 300, 2);
						connectRetry++;
					}
					else
					{
						this._connection = await device.ConnectAsync(6000);
					}

					// With a connect reference, the counter is raised after the pattern attempt
					// and again here on failure, so one failed pattern connect reaches 2 and gives
					// Timeout. Without a reference, two plain 6000 ms attempts are made.
					if (this._connection == null && ++connectRetry >= 2)
					{
						this.LogBluetooth(
							$"Connection to {this.Address.ToHexString(true, true)} timed out {((this.connectReference != null) ? "cr" : "s")} {connectRetry}");
						this.CollectorState = CollectorState.Timeout;
						return;
					}
				}

				this.LogBluetooth(
					$"Connection to {this.Address.ToHexString(true, true)} success {((this.connectReference != null) ? "cr" : "s")} {connectRetry}");
				this.CollectorState = CollectorState.Discovering;

				var services =
					(await this._connection.GetServicesAsync().TimeoutAfter(BtOperationTimeoutMs)).ToDictionary(s =>
						s.Uuid);
				// The OTA service is optional; without it, the firmware check and the product id
				// read are skipped.
				if (services.TryGetValue(Guids.svcOTA, out var svcOta))
				{
					var otaCharacteristics = (await svcOta.GetCharacteristicsAsync().TimeoutAfter(BtOperationTimeoutMs))
						.ToDictionary(ch => ch.Uuid);
					this.Log($"{otaCharacteristics.Count} OTA characteristics found");

					if (otaCharacteristics.TryGetValue(Guids.chOTAVersion, out var otaVersion))
					{
						byte[] versionBytes = await otaVersion.ReadAsync().TimeoutAfter(BtOperationTimeoutMs);
						this.FirmwareVersion = new FirmwareVersion(versionBytes);

						// An upgrade runs only when an image exists for this sensor type, the
						// device reports an older version, and the control characteristic is
						// present.
						var firmware = FirmwareImage.GetFirmware(this.Type);
						this.LogUpgrader($"Version = {FirmwareVersion}");

						if (firmware == null)
						{
							this.LogUpgrader("No minimum version image found");
						}
						else if (FirmwareVersion >= firmware.Version)
						{
							this.LogUpgrader($"Not upgrading, version >= {firmware.Version}");
						}
						else if (otaCharacteristics.TryGetValue(Guids.chOTAControl, out var otaControl))
						{
							this.LogUpgrader($"Upgrading to {firmware.Version}");

							device.InvalidateServiceCache();

							// Without the data characteristic, the control write is logged as a
							// reset to DFU mode. With it, the image is streamed over this same
							// connection. Either way the cycle returns right after.
							if (!otaCharacteristics.TryGetValue(Guids.chOTAData, out var otaData))
							{
								this.CollectorState = CollectorState.Resetting;
								this.LogUpgrader($"Resetting to DFU mode...");
								await otaControl.WriteAsync(new byte[] {0x00});
							}
							else
							{
								this.CollectorState = CollectorState.Upgrading;
								this.UpgradeProgress = 0;
								this.LogUpgrader("Initiating upgrade...");
								await otaControl.WriteAsync(new byte[] {0x00});
							
								int imageSize = firmware.Image.Length;
								// Chunk size is the granted write size capped at 160 and rounded
								// down to a multiple of 4; 240 granted gives 160, and 23 gives 20.
								// A 1000-byte image in 160-byte chunks takes 7 chunks, the last
								// one 40 bytes.
								int mtu = Math.Min(160, await this._connection.RequestMaximumWriteAsync(240));
								mtu &= ~3;
								int chunkCount = (imageSize + mtu - 1) / mtu;

								this.LogUpgrader($"Sending {imageSize} byte firmware image in {chunkCount} {mtu} byte chunks");

								for (int chunk = 0; chunk < chunkCount; ++chunk)
								{
									int offset = chunk * mtu;
									int payloadBytes = Math.Min(mtu, imageSize - offset);

									byte[] imageChunk = firmware.Image.Sub(offset, payloadBytes);

									// Counting back from the last chunk, every WriteSyncPeriod-th
									// chunk waits for a response. With 25 chunks that is chunks 4,
									// 14 and 24, so the final chunk is always acknowledged.
									if ((chunkCount - chunk) % WriteSyncPeriod == 1)
									{
										await otaData.WriteAsync(imageChunk);
									}
									else
									{
										await otaData.WriteWithoutResponseAsync(imageChunk);
									}

									// Reaches 100 on the last chunk, and each change refreshes the
									// display text.
									this.UpgradeProgress = (chunk + 1) * 100 / chunkCount;
								}
								this.LogUpgrader($"Firmware upload complete");
								await otaControl.WriteAsync(new byte[] {0x03});
								this.LogUpgrader("Firmware upgrade successful");
								this.CollectorState = CollectorState.Ready;
							}

							// to enter DFU or upgrade, make one connection attempt and finish
							return;
						}
						else
						{
							this.LogUpgrader("Not upgrading, OTA Control characteristic not found");
						}
					}

					if (otaCharacteristics.TryGetValue(Guids.chOTAProductId, out var otaProductId))
					{
						this.Log($"{otaCharacteristics.Count} OTA Product Id characteristics found");
						byte[] productId = await otaProductId.ReadAsync().TimeoutAfter(BtOperationTimeoutMs);
						this.ProductId = productId;
					}
				}

				// Runs only when no address is stored, which is the iOS case where the Guid is not
				// used. The address is System ID bytes 0-2 and 5-7, skipping 3 and 4; it is saved,
				// and the owner is asked to refresh the name.
				if (this.db.Address == null)
				{
					if (!services.TryGetValue(Guids.svcDevInfo, out var devInfoService))
					{
						throw new Exception("Device Information service not found, cannot retrieve HW address");
					}

					var devInfoCharacteristics =
						(await devInfoService.GetCharacteristicsAsync().TimeoutAfter(BtOperationTimeoutMs)).ToDictionary(
							ch => ch.Uuid);
					if (!devInfoCharacteristics.TryGetValue(Guids.chSystemId, out var systemIdCharacteristic))
					{
						throw new Exception("System ID characteristic not found, cannot retrieve HW address");
					}

					byte[] systemId = await systemIdCharacteristic.ReadAsync().TimeoutAfter(BtOperationTimeoutMs);
					byte[] deviceId = new byte[]
					{
						systemId[0], systemId[1], systemId[2], systemId[5], systemId[6], systemId[7]
					};
					this.Address = db.Address = deviceId;
					SensorDb.Connection.Update(db);

					this.Log($"Hardware address retrieved: {deviceId.ToHexString(true, true)}");

					await this.Owner.UpdateSensorName(this);
				}

				if (services.TryGetValue(Guids.svcHive, out var svcHive))
				{
					var characteristics = (await svcHive.GetCharacteristicsAsync().TimeoutAfter(BtOperationTimeoutMs)).ToDictionary(ch => ch.Uuid);
					this.Log($"{characteristics.Count} Hive characteristics found");

					// A key is read only when none is stored and the config characteristic is
					// readable; any length other than 16 bytes is ignored.
					if (this.Key == null && characteristics.TryGetValue(Guids.chConfig, out var configCharacteristic) && configCharacteristic.CanRead())
					{
						byte[] key = await configCharacteristic.ReadAsync().TimeoutAfter(BtOperationTimeoutMs);
						if (key.Length == 16)
						{
							this.Log($"Key retrieved: {key.ToHexString(true)}");
							this.db.Key = key;
							SensorDb.Connection.Update(this.db);
							this.FireChanged(null);
						}
					}

                    // The replay characteristic is required; without it the whole cycle fails
                    // through the catch block.
                    if (!characteristics.TryGetValue(Guids.chReplay, out var replayCharacteristic))
                    {
                        throw new Exception("Hive Log Replay characteristic not found, cannot continue");
                    }

                    this.CollectorState = CollectorState.Collecting;

                    IDisposable notifySubscription = null;
                    var done = new TaskCompletionSource<object>();

                    int n = 0;
                    List<SensorRecord> recordsBatch = new List<SensorRecord>();
                    // Records reach the database only at the end marker, so a replay that fails
                    // before it puts these positions back and the next one asks for them again.
                    var lastRecordBefore = lastRecord;
                    var nextToSendBefore = nextToSend;
                    // Notifications are batched every 500 ms or 100 packets and handled on the
                    // synchronization context captured here. Thirty seconds without a packet
                    // errors the stream, and the error handler restores the saved positions.
                    using (notifySubscription = replayCharacteristic.Notifications()
                        .Timeout(TimeSpan.FromSeconds(30))
                        .Buffer(TimeSpan.FromMilliseconds(500), 100)
                        .ObserveOn(SynchronizationContext.Current)
                        .Subscribe(res =>
                        {
                            Console.WriteLine("Count: {0}", res.Count);
                            if (res.Count == 0) return;

                            // An empty packet marks the end of the replay; it is removed so only
                            // records are parsed.
                            bool ending = res[res.Count - 1].Length == 0;
                            if (ending) res.RemoveAt(res.Count - 1);

                            if (res.Count > 0)
                            {
                                var recents = new List<SensorRecord>(res.Count);

                                foreach (var rec in res)
                                {
                                    // Each record is a type byte, a 4-byte time read with
                                    // BitConverter from offset 1, then the payload. Shorter
                                    // packets, or packets with another type byte, are logged and
                                    // skipped.
                                    if (rec.Length < 5)
                                    {
                                        Log("Invalid data length: " + rec.ToHexString(true));
                                        continue;
                                    }

                                    if (rec[0] != (byte)Type)
                                    {
                                        Log("Data for wrong sensor type: " + rec.ToHexString(true));
                                        continue;
                                    }

                                    recents.Add(new SensorRecord
                                    {
                                        SensorID = db.ID,
                                        Rssi = (sbyte)Rssi.GetValueOrDefault(),
                                        Time = BitConverter.ToUInt32(rec, 1),
                                        Data = rec.Sub(5)
                                    });
                                }
                                if (recents.Any())
                                {
                                    FlushLog();
                                    recordsBatch.AddRange(recents);
                                    n += recents.Count;
                                    // The in-memory positions move as records arrive, so LastData
                                    // updates at once. The rows themselves wait in recordsBatch
                                    // until the end marker.
                                    this.lastRecord = recents[recents.Count - 1];

                                    if (nextToSend == null) nextToSend = recents[0];
                                    FireChanged(nameof(LastData));
                                    this.Owner.StartSender();
                                }
                            }

                            if (ending)
                            {
                                Log($"Data end, {n} samples collected, last {lastRecord?.Time}");
                                // Disposing inside the handler stops further notifications, and
                                // completing done releases the await in the using block.
                                notifySubscription.Dispose();
                                done.SetResult(null);
                                LastSensorSyncTime = DateTime.Now;

                                if (recordsBatch.Any())
                                {
                                    _analyticLogs["fR2"] = recordsBatch.First().Time.ToString();
                                    _analyticLogs["lR2"] = lastRecord.Time.ToString();

                                    // A suspected reset is confirmed when the newest replayed
                                    // record is still below the time seen at connect. FinishReset
                                    // then clears the old rows before this batch is inserted;
                                    // otherwise the suspicion is dropped with an analytics event.
                                    if (_resetMaybeOccured)
                                    {
                                        _resetMaybeOccured = false;
                                        if (lastRecord.Time < _lastRecordTimeAtConnect)
                                        {
                                            LogAnalytics("Reset", _analyticLogs);
                                            FinishReset(recordsBatch.First().Data.Length);
                                        }
                                        else
                                        {
                                            LogAnalytics("SensorCancelled2", _analyticLogs);
                                        }
                                    }
                                    
                                    SensorDb.Connection.InsertAll(recordsBatch, true);
                                }
                            }
                        }, error =>
                        {
                            Log($"Error: {error}");
                            lastRecord = lastRecordBefore;
                            nextToSend = nextToSendBefore;
                            done.SetException(error);
                        }))
                    {
                        // The start time is 0 after a suspected reset. With both times known, a
                        // server time not above lastRecord gives lastRecord + 1 (1200 and 1100
                        // give 1201), while a server time ahead is logged and server + 1 is used.
                        // With only one known, that one plus 1 is used; with neither, 0.
                        uint startTime = 0;
                        string startFromType = "reset";
                            
                        if (!this._resetMaybeOccured)
                        {
                            startFromType = "notReset";
                            if (this.lastRecord != null && this.Info?.LastTime != null)
                            {
                                if ((int)Info.LastTime.Value <= this.lastRecord.Time)
                                {
                                    startTime = this.lastRecord.Time;
                                    ++startTime;
                                    startFromType = "records";
                                }
                                else
                                {
                                    LogAnalytics("ImpossibleServerTime",  new Dictionary<string, string>()
                                    {
                                        {"lr",  lastRecord.Time.ToString()},
                                        {"lsR", ((int)Info.LastTime.Value).ToString()},
                                    });
                                    startTime = Info.LastTime.Value;
                                    ++startTime;
                                    startFromType = "server";
                                }
                            }
                            else if (this.Info?.LastTime != null)
                            {
                                startTime = Info.LastTime.Value;
                                ++startTime;
                                startFromType = "server";
                            }
                            else if (this.lastRecord != null)
                            {
                                startTime = this.lastRecord.Time;
                                ++startTime;
                                startFromType = "records";
                            }
                        }
                            
                        Log($"Requesting samples from {startFromType} from {startTime}");
                        Console.WriteLine($"relpay state: {replayCharacteristic.CanWriteWithoutResponse()}");
                        // The start time is sent as 4 bytes, least significant first, so 1201
                        // becomes B1 04 00 00.
                        await replayCharacteristic.WriteWithoutResponseAsync(new byte[] {(byte)startTime, (byte)(startTime >> 8), (byte)(startTime >> 16), (byte)(startTime >> 24)});
                        await done.Task;
                    }
                }

                // Reached after a replay, or when the device has no Hive service. In this state
                // the finally block may keep the connection open for later calls such as
                // TryRecordAudioAsync.
                CollectorState = CollectorState.WaitingForConfiguration;
			}
			catch (Exception ex)
			{
				// Any failure, including timeouts and missing characteristics, is reported with
				// the current state and address. The device service cache is cleared before Failed
				// is set.
				Crashes.TrackError(ex, new Dictionary<string, string>() { { "Desc", "Sensor.Collect() v2" }, { "State", CollectorState.ToString() }, { "Address", Address.ToHexString(true, true) }});
				Log($"Collector failed: {ex}");
				this.Device.InvalidateServiceCache();
                CollectorState = CollectorState.Failed;
			}
			finally
			{
				// Closing also clears IsCollecting, flushes the buffered logs and asks the owner
				// to schedule again.
				if (CollectorState != CollectorState.WaitingForConfiguration || !Owner.IsSenderAvailable)
				{
					await CloseConnectionAsync();
				}
			}
		}

		/// <summary>
		/// Marks the sensor Finished unless the cycle failed, timed out or is in Searching. It then
		/// clears IsCollecting, disconnects, writes the closing Bluetooth log and flushes logs
		/// before calling Schedule. _connection is cleared only if DisconnectAsync succeeds.
		/// </summary>
		public async Task CloseConnectionAsync()
		{
			if (FinishedCommunicationProperly)
			{
				CollectorState = CollectorState.Finished;
			}

			IsCollecting = false;

			if (this._connection != null)
			{
				try
				{
					await this._connection.DisconnectAsync();
					this._connection = null;
				}
				catch (Exception ex)
				{
					Log($"Error while disconnecting: {ex}");
				}
			}

			LogBluetoothCleanup();

			FlushLog();
			this.Owner.Schedule();
		}

		private bool FinishedCommunicationProperly
		{
			get { return CollectorState != CollectorState.Timeout && CollectorState != CollectorState.Failed && CollectorState != CollectorState.Searching && CollectorState != StateAfterFail;}
		}

		public void Log(string message)
		{
			Log(message, 'c', "Collector");
		}
		private void LogUpgrader(string message)
		{
			Log(message, 'u', "Upgrader");
		}

		/// <summary>
		/// Buffers an entry with the sensor id, a kind letter and a precise time. During a
		/// collection it also starts the owner's sender.
		/// </summary>
		private void Log(string message, char type, string prefix)
		{
			SensorLog log = new SensorLog
			{
				SensorID = this.db.ID,
				Type = (byte) type,
				Time = SampleTime.Precise,
				Text = message
			};
			this.logs.Add(log);
			Console.WriteLine($"{prefix} {this}: {message}");
			if (this.IsCollecting)
			{
				this.Owner.StartSender();
			}
		}

		/// <summary>
		/// Sends one analytics event whose single "log" property packs the address, each key=value
		/// pair and the UTC time, all separated by semicolons.
		/// </summary>
		private void LogAnalytics(string eventName,  Dictionary<string, string> parameters)
		{

	        string log = this.db.Address.ToHexString(true, true) + ";";
	        foreach(var parameter in parameters)
	        {
		        log += parameter.Key + "=" + parameter.Value + ";";
	        }
	        log += DateTime.UtcNow;

	        Analytics.TrackEvent(eventName, new Dictionary<string, string> { { "log", log } });
        }


		/// <summary>
		/// Returns the first free slot as an index from 1 to 255, or 0 when all slots are taken.
		/// </summary>
		private static int AllocateBluetoothIndex()
		{
			lock (btIndexMap)
			{
				for (int i = 0; i < btIndexMap.Count; ++i)
				{
					if (!btIndexMap[i])
					{
						btIndexMap[i] = true;
						return i + 1;
					}
				}

				return 0;
			}
		}

		/// <summary>
		/// Ignores 0 and out-of-range indexes, so releasing "no slot" changes nothing.
		/// </summary>
		private static void ReleaseBluetoothIndex(int index)
		{
			lock (btIndexMap)
			{
				if (index > 0 && index <= btIndexMap.Count)
				{
					btIndexMap[index - 1] = false;
				}
			}
		}

		private void LogBluetooth(string message)
		{
			SensorLog log = new SensorLog
			{
				SensorID = this.db.ID,
				Type = (byte) 'b',
				Time = SampleTime.Precise,
				Index = this.btIndex,
				Text = message
			};
			this.logs.Add(log);
		}

		/// <summary>
		/// The "Connecting" entry is logged with index 0 before a slot is taken; later entries for
		/// this connection carry the new index.
		/// </summary>
		private void LogBluetoothInit()
		{
			this.btIndex = 0;

			this.LogBluetooth($"Connecting to {this.Address.ToHexString(true, true)}...");
			this.btIndex = AllocateBluetoothIndex();

			this.LogBluetooth($"Connection pending...");
		}

		/// <summary>
		/// Does nothing when no slot is held, so a second call adds no entry.
		/// </summary>
		private void LogBluetoothCleanup(string message = "Connection closed")
		{
			if (this.btIndex != 0)
			{
				this.LogBluetooth(message);
				ReleaseBluetoothIndex(this.btIndex);
				this.btIndex = 0;
			}
		}

		/// <summary>
		/// Writes the buffered entries in a single insert and then empties the buffer.
		/// </summary>
		private void FlushLog()
		{
			if (this.logs.Count > 0)
			{
				SensorDb.Connection.InsertAll(logs);
				this.logs.Clear();
			}
		}

		/// <summary>
		/// Returns up to 1000 records after the last confirmed time, oldest first. A server time,
		/// when given, is cached in Info and usually replaces the local lastSent time. Any
		/// exception yields an empty list.
		/// </summary>
		public List<SensorRecord> GetSyncBatch(uint? lastTimeFromServer)
		{
			uint lastTime = this.lastSent?.Time ?? 0;
			bool serverReset = false;

			try
			{
				if (lastTimeFromServer.HasValue)
				{
					if (this.Info == null) this.Info = new SensorInfo();

					this.Info.LastTime = lastTimeFromServer;

					// After a reset, the server must report the same time that was stored at
					// connect. On a match, lastTime stays at the local lastSent time and the batch
					// gets a leading placeholder; on a mismatch, the server time is used.
					if (db.ResetOccured)
					{
						_analyticLogs["cs"] = lastTimeFromServer.ToString();
						_analyticLogs["cc"] = db.LastRecordTimeAtConnect.ToString();

						if (db.LastRecordTimeAtConnect == lastTimeFromServer)
						{
							serverReset = true;
							LogAnalytics("ResetConfirmed", _analyticLogs);
						}
						else
						{
							lastTime = lastTimeFromServer.Value;

							LogAnalytics("ResetConfirmFail", _analyticLogs);
						}
					}
					else
					{
						if (lastTimeFromServer < lastTime)
						{
							_analyticLogs["cs"] = lastTimeFromServer.ToString();
							_analyticLogs["ls"] = lastTime.ToString();
							LogAnalytics("GetBatchAnomaly", _analyticLogs);
						}

						lastTime = lastTimeFromServer.Value;
					}
				}

				var batch = SensorDb.Connection.Query<SensorRecord>(
					"SELECT * FROM [SensorRecord] WHERE [SensorID] = ? AND [Time] > ? ORDER BY [Time] LIMIT 1000",
					db.ID, lastTime);

				if (serverReset)
				{
					if (batch.FirstOrDefault() == null) LogAnalytics("ResetWithNoSamples", _analyticLogs);
					// The placeholder has time 0 and zeroed data of the length that FinishReset
					// saved, and it leads the batch.
					batch.Insert(0,
						new SensorRecord() { SensorID = db.ID, Data = new byte[db.DataLength], Rssi = 0, Sync = false, Time = 0 });
				}

				return batch;
			}
			catch (Exception e)
			{
				Log("Sender batch fail: " + e.Message);
				Crashes.TrackError(e, new Dictionary<string, string>() { { "Desc", "Sensor.GetBatch()" }, { "LastSent", lastSent?.Time.ToString() }, { "LastServer", lastTimeFromServer.ToString() } });
			}

			// return an empty list
			return new List<SensorRecord>();
		}

		/// <summary>
		/// The batch must be non-empty, since Last and First are used. Older records are deleted,
		/// and the last sent one is kept with Sync = 1 as the anchor. nextToSend is then reloaded
		/// as the oldest unsynced row.
		/// </summary>
		public void BatchSynced(List<SensorRecord> batch)
		{
			nextToSend = null;

			lastSent = batch.Last();

			// The first synced batch after a reset clears the flag, so later batches get no
			// placeholder.
			if (db.ResetOccured)
			{
				LogAnalytics("SendSamplesAfterReset", new Dictionary<string, string>(_analyticLogs)
				{
					{"sC",  batch.Count.ToString()},
					{"fT",  batch.First().Time.ToString()},
					{"lT",  lastSent.Time.ToString()},
				});

				db.ResetOccured = false;
				SensorDb.Connection.Update(db);
			}

			if (Info != null)
				Info.LastTime = this.lastSent.Time;

			SensorDb.Connection.RunInTransaction(() =>
			{
				SensorDb.Connection.Execute("DELETE FROM [SensorRecord] WHERE [SensorID] = ? AND [Time] < ?",
					this.db.ID,
					this.lastSent.Time);
				SensorDb.Connection.Execute("UPDATE [SensorRecord] SET [Sync] = 1 WHERE [SensorID] = ? AND [Time] = ?",
					this.db.ID,
					this.lastSent.Time);
			});

			nextToSend = SensorDb.Connection.FindWithQuery<SensorRecord>(
				"SELECT * FROM [SensorRecord] WHERE [SensorID] = ? AND [Sync] = 0 ORDER BY [Time] LIMIT 1", db.ID);

			FireChanged(nameof(LastSent));
		}

		/// <summary>
		/// Concurrent callers, and callers without an address, poll every 100 ms until any running
		/// sync ends, then return without making a request of their own.
		/// </summary>
		public async Task TrySyncWithServer()
		{
			if (!HasAddress || _syncing)
			{
				while (_syncing)
				{
					await Task.Delay(100);
				}

				return;
			}
			
			_syncing = true;

			try
			{
				var result = await ServerClient.Instance.GetSensorInfoAsync(Address.ToHexString(true, true));
				this.Info = result;

				// There is nothing to reconcile without a server time or a local lastSent, or when
				// the two agree.
				if (this.Info?.LastTime == null) return;
				if (lastSent == null) return;

				int lastServerTime = (int)Info.LastTime.Value;
				if (lastServerTime == lastSent.Time) return;

				_analyticLogs["lS"] = lastSent.Time.ToString();
				_analyticLogs["lSr"] = lastServerTime.ToString();

				// If the server is ahead, older rows are dropped, the row at its time is marked
				// synced, and all three positions are reloaded. If the server is behind, local
				// history is deleted and the positions cleared, so the next Collect replays from
				// the server time + 1.
				if (lastSent.Time < lastServerTime)
				{
					Log("Removing some samples, server is forward");

					SensorDb.Connection.RunInTransaction(() =>
					{
						SensorDb.Connection.Execute("DELETE FROM [SensorRecord] WHERE [SensorID] = ? AND [Time] < ?",
							this.db.ID,
							lastServerTime);
						SensorDb.Connection.Execute("UPDATE [SensorRecord] SET [Sync] = 1 WHERE [SensorID] = ? AND [Time] = ?",
							this.db.ID,
							lastServerTime);
					});

					_analyticLogs["lR"] = lastRecord.Time.ToString();

					this.lastRecord = SensorDb.Connection.FindWithQuery<SensorRecord>(
						"SELECT * FROM [SensorRecord] WHERE [SensorID] = ? ORDER BY [Time] DESC LIMIT 1",
						this.db.ID);

					this.lastSent = SensorDb.Connection.FindWithQuery<SensorRecord>(
						"SELECT * FROM [SensorRecord] WHERE [SensorID] = ? AND [Sync] = 1 ORDER BY [Time] DESC LIMIT 1",
						this.db.ID);

					this.nextToSend = SensorDb.Connection.FindWithQuery<SensorRecord>(
						"SELECT * FROM [SensorRecord] WHERE [SensorID] = ? AND [Sync] = 0 ORDER BY [Time] LIMIT 1",
						this.db.ID);

					this.LogAnalytics("ServerIsForward", _analyticLogs);
				}
				else
				{
					Log("Resetting sync history based on server");
					LogAnalytics("ResetServer", _analyticLogs);

					SensorDb.Connection.Execute("DELETE FROM [SensorRecord] WHERE [SensorID] = ?", this.db.ID);

					this.lastRecord = null;
					this.lastSent = null;
					this.nextToSend = null;
				}
			}
			catch(Exception ex)
			{
				// Errors are reported with the analytics values gathered so far, and the finally
				// block always clears _syncing.
				Crashes.TrackError(ex, _analyticLogs);
			}
			finally
			{
				_syncing = false;
			}
		}
	}
}
