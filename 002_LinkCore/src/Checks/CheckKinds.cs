namespace Link.Core.Checks;

public enum CheckStatus { Pass, Info, Warn, Fail }

/// <summary>A check whose fix is done in a section of the settings page.</summary>
public interface ISettingsFix
{
    string SettingsSection { get; }
}
