/*
 * Shows app details and sensor-database statistics on a page that is its own binding context,
 * offering commands to open links and to wipe the stored sensor data. The three row counts are
 * read from SensorDb each time the page appears and again after a wipe. Because the count
 * properties raise no change notifications when set, each refresh calls OnPropertyChanged itself
 * so the bound views update.
 */
using HiveGateway.Extensions;
using HiveGateway.Services;
using System;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace HiveGateway.Views
{
  public partial class AboutPage : ContentPage
  {
    public AboutPage()
    {
      InitializeComponent();

      // The string must be an absolute URI, because new Uri throws on a malformed or relative one.
      OpenUrl = new Command<string>((url) => Launcher.TryOpenAsync(new Uri(url)));
      ClearInternalDatabase = new Command((obj) =>
        {
          SensorDb.Connection.Execute("DELETE FROM [SensorLog]");
          SensorDb.Connection.Execute("DELETE FROM [SensorRecord]");
          SensorDb.Connection.Execute("DELETE FROM [Sensor]");
          // Also empties the in-memory sensor list, so the manager holds no sensors the database
          // no longer has.
          SensorManager.Instance.Sensors.Clear();
          // Counts are queried again rather than set to zero, so the page shows what the tables
          // actually contain.
          SensorLogCount = SensorDb.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM [SensorLog]");
          SensorRecordCount = SensorDb.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM [SensorRecord]");
          SensorCount = SensorDb.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM [Sensor]");
          OnPropertyChanged("SensorCount");
          OnPropertyChanged("SensorRecordCount");
          OnPropertyChanged("SensorLogCount");
        }
      );
      // Assigned after the commands exist, since OpenUrl raises no change notification and
      // bindings read it when the context is set.
      BindingContext = this;
    }

    public ICommand OpenUrl { get; private set; }

    public string VersionSection { get { return $"{"lblAboutVersion".Translate()} {AppInfo.VersionString} ({AppInfo.BuildString})"; } }

    public Command ClearInternalDatabase { get; }

    public int SensorCount { get; set; }
    public int SensorRecordCount { get; set; }
    public int SensorLogCount { get; set; }

    private void ContentPage_Appearing(object sender, EventArgs e)
    {
      // Without a connection the counts keep their previous values, which are zero on first
      // appearance.
      if (SensorDb.Connection != null)
      {
        SensorLogCount = SensorDb.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM [SensorLog]");
        SensorRecordCount = SensorDb.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM [SensorRecord]");
        SensorCount = SensorDb.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM [Sensor]");
        OnPropertyChanged("SensorCount");
        OnPropertyChanged("SensorRecordCount");
        OnPropertyChanged("SensorLogCount");
      }
    }
  }
}
