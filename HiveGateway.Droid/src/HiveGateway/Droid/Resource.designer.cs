#pragma warning disable 1591

namespace HiveGateway.Droid {
	
	
	/// <summary>
	///  通过 Android 资源标识符访问类
	///</summary>
	public partial class Resource {
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
	}
}
#pragma warning restore 1591
