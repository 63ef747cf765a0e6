using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using BrivaTia.Direct;

namespace BrivaTia.Foundation
{
public sealed class Preferences : INotifyPropertyChanged
{
  /// <summary>
  /// Created on first use by Shared and replaced whole by Reload, so earlier references keep the
  /// old settings.
  /// </summary>
  static Preferences? s_shared;
  /// <summary>
  /// Set while the file is being read, so property setters run by the deserializer do not write the
  /// file back half filled.
  /// </summary>
  static bool s_loading;
  private static readonly JsonSerializerOptions Json = new() {
    WriteIndented = true,
    Converters = { new JsonStringEnumConverter() },
  };

  /** The one shared settings */
  public static Preferences Shared
    => s_shared ??= (Load() );

  internal static void Reload()
    => s_shared = (Load() );

  public event PropertyChangedEventHandler? PropertyChanged;

  // --- General -------------------------------------------------------- //
  string _language = "";

  public string Language
  {
    get => _language;
    // An empty string is the default and is stored as is.
    set => Set(ref _language, value);
  }

  /** The window and title-bar colour of the settings window */
  public string Appearance
  {
    get => field;
    // Any value other than "light" or "dark", null included, is stored as "system".
    set => Set(ref field,
        value is "light" or "dark" ? value : "system");
  } = "system";

  bool _hasCompletedOnboarding;
  public bool HasCompletedOnboarding
  {
    get => _hasCompletedOnboarding;
    set => Set(ref _hasCompletedOnboarding, value);
  }


  // --- System --------------------------------------------------------- //
  /** The tray icon is the way back to the settings window */
  public bool ShowTrayIcon
  {
    get => field;
    // Hiding the tray icon also turns KeepRunning off, so showing the icon again does not bring it
    // back on.
    set { Set(ref field, value); if (!value) KeepRunning = false; }
  } = true;

  /** No tray icon means nothing could make the app leave the first time it is given work */
  public bool KeepRunning
  {
    // Reads false whenever the tray icon is hidden, whatever the stored value.
    get => field && ShowTrayIcon;
    // Turning this on while the tray icon is hidden stores false.
    set => Set(ref field, value && ShowTrayIcon);
  } = true;


  // --- Notifications -------------------------------------------------- //
  public bool NotifyRequests
  {
    get => field;
    set => Set(ref field, value);
  } = true;

  public bool NotifyCompleted
  {
    get => field;
    set => Set(ref field, value);
  } = true;

  public bool NotifyAttention
  {
    get => field;
    set => Set(ref field, value);
  } = true;

  bool _notifyNames;
  public bool NotifyNames
  {
    get => _notifyNames;
    set => Set(ref _notifyNames, value);
  }


  // --- Pairing -------------------------------------------------------- //
  bool _pairingServiceAccepted;
  public bool PairingServiceAccepted
  {
    get => _pairingServiceAccepted;
    set => Set(ref _pairingServiceAccepted, value);
  }


  // --- Keeping awake -------------------------------------------------- //
  public bool KeepAwake
  {
    get => field;
    set => Set(ref field, value);
  } = true;


  // --- Updates and usage ---------------------------------------------- //
  public bool CheckForUpdates
  {
    get => field;
    set => Set(ref field, value);
  } = true;

  public bool CountInstallation
  {
    get => field;
    set => Set(ref field, value);
  } = true;

  /** The newest version a check saw and the person has not installed */
  StoredUpdate? _availableUpdate;
  public StoredUpdate? AvailableUpdate
  {
    get => _availableUpdate;
    set => Set(ref _availableUpdate, value);
  }

  /** The version a notice has been raised for, so checks do not repeat it */
  string? _announcedUpdate;
  public string? AnnouncedUpdate
  {
    get => _announcedUpdate;
    set => Set(ref _announcedUpdate, value);
  }

  /** The notice already put up for a critical release, so checks do not repeat it */
  UpdateAlert? _criticalUpdateAlert;
  public UpdateAlert? CriticalUpdateAlert
  {
    get => _criticalUpdateAlert;
    set => Set(ref _criticalUpdateAlert, value);
  }

  DateTimeOffset? _lastUpdateCheck;
  public DateTimeOffset? LastUpdateCheck
  {
    get => _lastUpdateCheck;
    set => Set(ref _lastUpdateCheck, value);
  }


  // --- The count ------------------------------------------------------ //
  string? _installId;
  /** Identifies this computer to the distribution count */
  public string? InstallId
  {
    get => _installId;
    set => Set(ref _installId, value);
  }

  /** The day this installation was last counted */
  public string? InstallCountDay
  {
    get => field;
    set => Set(ref field, value);
  }

  string? _lastInstallCount;
  /** The installed app version that was sent to the distribution count */
  public string? LastInstallCount
  {
    get => _lastInstallCount;
    set => Set(ref _lastInstallCount, value);
  }


  /** The folder holding the settings file */
  public static string Folder
    => s_folder ?? AppInfo.SettingsFolder;
  static string? s_folder;

  /** Keeps the settings in another folder from here on, as a test run asks */
  public static void UseFolder(string folder)
  {
    s_folder = folder;
    s_shared = null;
  }
  static string FilePath
    => Path.Combine(Folder, "settings.json");


  // --- Loading and saving --------------------------------------------- //
  static Preferences Load()
  {
    try
    {
      if (File.Exists(FilePath))
      {
        // The flag is cleared in finally, so a failed read does not leave saving switched off.
        s_loading = true;
        try {
          Preferences? loaded = JsonSerializer.Deserialize<Preferences>(
            File.ReadAllText(FilePath), Json);

          // A file holding only "null" deserializes to null and falls through to fresh defaults.
          if (loaded is not null)
            return loaded;
        }
        finally { s_loading = false; }
      }
    }
    catch
    {
      // A damaged file is copied aside and the settings start again
      try
      {
        // Overwrites any earlier damaged copy; if the copy fails the damaged file stays and is
        // overwritten by the next save.
        File.Copy(FilePath,
          Path.Combine(Folder, "settings.damaged.json"), true);
      }
      catch {}
    }

    // Defaults are returned without being written; the file is only created by the first change.
    return new Preferences();
  }

  void Save ()
  {
    // Runs for every property the deserializer sets during Load.
    if (s_loading) return;

    try
    {
      Directory.CreateDirectory(Folder);
      string tempPath = FilePath + ".tmp";
      // Written to a side file first and moved over the settings, so a failed write leaves the
      // previous file whole.
      File.WriteAllText(tempPath,
          JsonSerializer.Serialize(this, Json));
      File.Move(tempPath, FilePath, true);
    }
    catch
    {}
  }

  void Set<TValue>(ref TValue field, TValue value,
      [CallerMemberName] string? name = null)
  {
    // An unchanged value neither saves nor raises PropertyChanged.
    if (EqualityComparer<TValue>.Default.Equals(field, value)) return;

    field = value;
    // Saved before listeners are told, so a handler reading the file sees the new value.
    Save();

    PropertyChanged?.Invoke(this,
      new PropertyChangedEventArgs(name));

    // KeepRunning is computed, so it changes along with the tray icon.
    if (name is nameof(ShowTrayIcon))
      PropertyChanged?.Invoke(this,
          new PropertyChangedEventArgs(nameof(KeepRunning)));
  }
}
}
