/*
 * Loads monitor settings from a JSON file and exposes the hour and second values as TimeSpan
 * views. ReadSettings always deserializes the file afresh. Only when asked to save does it check
 * the values and publish them through the static CurrentSettings, which other code reads directly.
 * Until such a call succeeds, CurrentSettings stays null.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MassLynxSampleMonitor;

/// <summary>
/// 配置参数
/// </summary>
public class ConfigSettings
{
    /// <summary>
    /// 配置参数文件
    /// </summary>
    [JsonIgnore]
    public const string SettingsFilePath = "settings.json";
    /// <summary>
    /// 最大锁定时长（单位：小时）
    /// </summary>
    [JsonIgnore]
    public TimeSpan MaxLockTimeSpan => TimeSpan.FromHours(MaxLockTime);
    /// <summary>
    /// 更新周期（单位：秒）
    /// </summary>
    [JsonIgnore]
    public TimeSpan UpdatePeriodTimeSpan => TimeSpan.FromSeconds(UpdateInterval);
    /// <summary>
    /// 当前配置参数
    /// </summary>
    public static ConfigSettings CurrentSettings { get; private set; }
    /// <summary>
    /// 读取配置文件
    /// </summary>
    /// <param name="save_settings">是否保存设置</param>
    /// <returns></returns>
    public static ConfigSettings ReadSettings(bool save_settings = false)
    {
        // The relative path resolves against the process working directory. Properties absent from
        // the JSON keep the initializer defaults below, so an empty object yields 2 panels of 6 by
        // 8, a 5 s interval and a 24 h lock.
        var settings = JsonSerializer.Deserialize<ConfigSettings>(File.ReadAllText(SettingsFilePath));
        // Without save_settings the values are returned unchecked and CurrentSettings is left as
        // it was, which suits a preview read.
        if (save_settings)
        {
            // Any check that fails throws before CurrentSettings is assigned, so a bad file never
            // replaces the published settings.
            if (settings.MaxLockTime <= 0) throw new ArgumentException("最大锁定时间必须大于0", nameof(MaxLockTime));
            if (settings.UpdateInterval <= 0) throw new ArgumentException("更新周期必须大于0", nameof(UpdateInterval));
            if (settings.PanelCount <= 0) throw new ArgumentException("样品盘数量必须大于0", nameof(PanelCount));
            if (settings.PanelRows <= 0) throw new ArgumentException("样品盘行数必须大于0", nameof(PanelRows));
            if (settings.PanelColumns <= 0) throw new ArgumentException("样品盘列数必须大于0", nameof(PanelColumns));
            CurrentSettings = settings;
        }
        // The same instance that was stored is returned, so changes to it also show up through
        // CurrentSettings.
        return settings;
    }
    /// <summary>
    /// 状态文件路径
    /// </summary>
    /// <example>C:/MassLynx/status.ini</example>
    public string StatusIniPath { get; set; } = "C:/MassLynx/status.ini";
    /// <summary>
    /// SPL文件所在路径
    /// </summary>
    /// <example>D:/HPLCSequence</example>
    public string SPLDirectory { get; set; } = string.Empty;
    /// <summary>
    /// 样品盘数量
    /// </summary>
    public int PanelCount { get; set; } = 2;
    /// <summary>
    /// 样品盘行数
    /// </summary>
    public int PanelRows { get; set; } = 6;
    /// <summary>
    /// 样品盘列数
    /// </summary>
    public int PanelColumns { get; set; } = 8;
    /// <summary>
    /// 更新周期（单位：秒）
    /// </summary>
    public int UpdateInterval { get; set; } = 5;
    /// <summary>
    /// 最大锁定时长（单位：小时）
    /// </summary>
    public int MaxLockTime { get; set; } = 24;
    /// <summary>
    /// 最多可以锁定多少样品
    /// </summary>
    public int MaxLockCount { get; set; } = 3;
}
