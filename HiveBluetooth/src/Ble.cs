using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace HiveBluetooth {
	/// <summary>
	/// The phone's Bluetooth LE radio, registered with the Xamarin.Forms DependencyService by the platform.
	/// </summary>
	public interface IBle {
		/// <summary>
		/// The current adapter first, then the adapter again on each change of its state.
		/// </summary>
		IObservable<IBleAdapter> WhenAdapterChanges();
	}

	public enum BleAdapterState {
		NotAvailable,
		Available,
	}

	public interface IBleAdapter {
		BleAdapterState State { get; }

		IObservable<IBleAdvertisement> Scan();
	}

	/// <summary>
	/// Advertising data types as the Bluetooth core specification numbers them.
	/// </summary>
	public enum BleAdvertisementRecord : byte {
		CompleteLocalName = 0x09,
		ManufacturerSpecificData = 0xFF,
	}

	public interface IBleAdvertisement {
		/// <summary>
		/// The bytes of the record, or null when the advertisement has none of that type.
		/// </summary>
		byte[] this[BleAdvertisementRecord record] { get; }

		IBleDevice Device { get; }

		int Rssi { get; }

		int TxPower { get; }
	}

	public interface IBleDevice {
		Guid Uuid { get; }

		/// <summary>
		/// Null when no connection was made within the timeout.
		/// </summary>
		Task<IBleConnection> ConnectAsync(int timeoutMs);

		/// <summary>
		/// Connects right after the device's next advertisement following the reference one, waiting
		/// advertisementDelayMs after it and retryDelayMs between the attempts; null when not connected.
		/// </summary>
		Task<IBleConnection> ConnectPatternAsync(IBleAdvertisement reference, int timeoutMs, int advertisementDelayMs, int retryDelayMs, int attempts);

		void InvalidateServiceCache();
	}

	public interface IBleConnection {
		Task<IEnumerable<IBleService>> GetServicesAsync();

		/// <summary>
		/// Asks for the given write size and answers the size the connection allows.
		/// </summary>
		Task<int> RequestMaximumWriteAsync(int size);

		Task DisconnectAsync();
	}

	public interface IBleService {
		Guid Uuid { get; }

		Task<IEnumerable<IBleCharacteristic>> GetCharacteristicsAsync();
	}

	public interface IBleCharacteristic {
		Guid Uuid { get; }

		Task<byte[]> ReadAsync();

		Task WriteAsync(byte[] value);

		Task WriteWithoutResponseAsync(byte[] value);

		IObservable<byte[]> Notifications();

		bool CanRead();

		bool CanWriteWithoutResponse();
	}

	public static class BleOperationQueueConfiguration {
		/// <summary>
		/// The timeout an implementation applies to each Bluetooth operation.
		/// </summary>
		public static int DefaultTimeoutMs { get; set; } = 30000;
	}
}
