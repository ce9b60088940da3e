/*
 * Lets the user edit the monitor's settings: the status INI path, the SPL directory, panel count,
 * rows and columns, the update interval and lock limits. On load it fills the text boxes from the
 * saved settings file. When no settings file exists yet, it proposes an SPL directory built from
 * the current project name returned by a native call into MLProject.dll. The numeric fields are
 * exposed as nullable properties parsed from their text boxes. OK validates them, writes every
 * value as indented JSON to the settings file and closes with DialogResult true only when that
 * succeeds; Cancel closes with false.
 */
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MassLynxSampleMonitor;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Binds to the export with exactly this entry point name and returns a pointer to an ANSI
    /// string, or zero.
    /// </summary>
    [DllImport("MLProject.dll", EntryPoint = "?GetProjectFilename@CMLProject@@SAPBDXZ")]
    private static extern nint GetProjectFilename();

    public SettingsWindow()
    {
        InitializeComponent();
    }

    private static async Task<string?> GetProjectString()
    {
        // Runs the native call on a thread-pool thread so the window stays responsive while it
        // loads.
        return await Task.Run(() =>
        {
            try
            {
                string? projName = null;
                nint resultAddress = GetProjectFilename();
                // A zero pointer or an empty name both end in null, which means no project is
                // known.
                if (resultAddress != nint.Zero)
                {
                    projName = Marshal.PtrToStringAnsi(resultAddress);
                }
                if (!string.IsNullOrEmpty(projName))
                {
                    // For a project path P the proposed directory is P\SampleDb.
                    return Path.Combine(projName, "SampleDb");
                }
                return null;
            }
            catch
            {
                // Any failure, including the DLL or its entry point not being found, is swallowed
                // and treated as no project.
                return null;
            }
        });
    }

    private async Task LoadSettings()
    {
        // 加载设置
        if (File.Exists(ConfigSettings.SettingsFilePath))
        {
            try
            {
                // A null result leaves every text box as it is; a read that throws is shown in an
                // error box and loading stops.
                ConfigSettings? configSettings = ConfigSettings.ReadSettings();
                // 填充设置
                if (configSettings != null)
                {
                    txtStatusIniPath.Text = configSettings.StatusIniPath;
                    txtSPLDirectory.Text = configSettings.SPLDirectory;
                    txtPanelCount.Text = configSettings.PanelCount.ToString();
                    txtPanelRows.Text = configSettings.PanelRows.ToString();
                    txtPanelColumns.Text = configSettings.PanelColumns.ToString();
                    txtUpdateInterval.Text = configSettings.UpdateInterval.ToString();
                    txtMaxLockTime.Text = configSettings.MaxLockTime.ToString();
                    txtMaxLockCount.Text = configSettings.MaxLockCount.ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载设置失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        else
        {
            string? currentProject = await GetProjectString();
            if (!string.IsNullOrEmpty(currentProject))
            {
                await this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Fills the SPL directory only if it is still blank, so text typed while the
                    // native lookup ran is kept.
                    if (txtSPLDirectory.Text == string.Empty)
                    {
                        txtSPLDirectory.Text = currentProject;
                    }
                }));
            }
        }
    }

    private bool SaveSettings()
    {
        // 获取字段值
        int panelCount;
        int panelRows;
        int panelColumns;
        int updateInterval;
        int maxLockTime;
        int maxLockCount;
        try
        {
            // Fields are checked in this order and the first invalid one throws; blank,
            // non-numeric, out-of-range and non-positive text all fail, for example "0" or "abc"
            // in rows gives a PanelRows error.
            panelCount = PanelCount is > 0 ? PanelCount.Value : throw new ArgumentException("样品盘数量必须为整数且必须大于0", nameof(PanelCount));
            panelRows = PanelRows is > 0 ? PanelRows.Value : throw new ArgumentException("样品盘行数必须为整数且必须大于0", nameof(PanelRows));
            panelColumns = PanelColumns is > 0 ? PanelColumns.Value : throw new ArgumentException("样品盘列数必须为整数且必须大于0", nameof(PanelColumns));
            updateInterval = UpdateInterval is > 0 ? UpdateInterval.Value : throw new ArgumentException("更新间隔必须为整数且必须大于0", nameof(UpdateInterval));
            maxLockTime = MaxLockTime is > 0 ? MaxLockTime.Value : throw new ArgumentException("最大锁定时间必须为整数且必须大于0", nameof(MaxLockTime));
            maxLockCount = MaxLockCount is > 0 ? MaxLockCount.Value : throw new ArgumentException("最大锁定数量必须为整数且必须大于0", nameof(MaxLockCount));
        }
        catch (ArgumentException ex)
        {
            // ParamName carries the property name, which selects the text box to highlight.
            TextBox? textBox = ex.ParamName switch
            {
                nameof(PanelCount) => txtPanelCount,
                nameof(PanelRows) => txtPanelRows,
                nameof(PanelColumns) => txtPanelColumns,
                nameof(UpdateInterval) => txtUpdateInterval,
                nameof(MaxLockTime) => txtMaxLockTime,
                nameof(MaxLockCount) => txtMaxLockCount,
                _ => null
            };
            if (textBox != null)
            {
                textBox.Focus();
                textBox.SelectAll();
                // The red message sits below the offending box and closes once focus or clicks
                // move elsewhere.
                ToolTip tooltip = new()
                {
                    Content = ex.Message,
                    PlacementTarget = textBox,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                    StaysOpen = false,
                    Foreground = Brushes.Red
                };
                textBox.ToolTip = tooltip;
                tooltip.IsOpen = true;
            }
            else
            {
                MessageBox.Show("保存设置失败: " + ex.Message, "错误");
            }
            // Nothing is written when any field fails, so the file keeps its previous values.
            return false;
        }

        // The two path fields are saved as entered, without validation.
        ConfigSettings configSettings = new()
        {
            StatusIniPath = StatusIniPath,
            SPLDirectory = SPLDirectory,
            PanelCount = panelCount,
            PanelRows = panelRows,
            PanelColumns = panelColumns,
            UpdateInterval = updateInterval,
            MaxLockTime = maxLockTime,
            MaxLockCount = maxLockCount
        };
        // 保存设置
        try
        {
            var json = JsonSerializer.Serialize(configSettings, new JsonSerializerOptions { WriteIndented = true });
            // Overwrites the whole settings file; on failure the user is told and the window stays
            // open.
            File.WriteAllText(ConfigSettings.SettingsFilePath, json);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("保存设置失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private void btnBrowseStatusIni_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog openFileDialog = new()
        {
            Filter = "INI files (*.ini)|*.ini|All files (*.*)|*.*",
            Title = (string)FindResource("TitleSelectStatusIni"),
            InitialDirectory = string.IsNullOrWhiteSpace(txtStatusIniPath.Text) ? null : Path.GetDirectoryName(txtStatusIniPath.Text)
        };
        if (openFileDialog.ShowDialog() == true)
        {
            txtStatusIniPath.Text = openFileDialog.FileName;
        }
    }

    private void btnBrowseSPL_Click(object sender, RoutedEventArgs e)
    {
        VistaFolderBrowserDialog folderBrowserDialog = new()
        {
            Description = (string)FindResource("TitleSelectSPLDirectory"),
            UseDescriptionForTitle = true
        };
        // 如果 SPLDirectory 非空，则设置 folderBrowserDialog.SelectedPath
        if (!string.IsNullOrEmpty(SPLDirectory))
        {
            // Starts the folder browser at the current SPL directory when one is entered.
            folderBrowserDialog.SelectedPath = SPLDirectory;
        }
        if (folderBrowserDialog.ShowDialog() == true)
        {
            SPLDirectory = folderBrowserDialog.SelectedPath;
        }
    }

    /// <summary>
    /// Rejects the whole piece of input if any character is not a digit; SaveSettings still
    /// re-parses every field, so this only screens typing.
    /// </summary>
    private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        string text = e.Text;
        for (int i = 0; i < text.Length; i++)
        {
            if (!char.IsDigit(text[i]))
            {
                e.Handled = true;
                break;
            }
        }
    }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
        // The window closes only after the settings were validated and written.
        if (SaveSettings())
        {
            DialogResult = true;
            Close();
        }
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public string? StatusIniPath
    {
        get => txtStatusIniPath.Text;
        set => txtStatusIniPath.Text = value;
    }

    public string? SPLDirectory
    {
        get => txtSPLDirectory.Text;
        set => txtSPLDirectory.Text = value;
    }

    /// <summary>
    /// A value that does not parse as an int reads as null; setting null clears the box, because a
    /// null int? formats as an empty string.
    /// </summary>
    public int? PanelCount
    {
        get => int.TryParse(txtPanelCount.Text, out var result) ? result : null;
        set => txtPanelCount.Text = value.ToString();
    }

    public int? PanelRows
    {
        get => int.TryParse(txtPanelRows.Text, out var result) ? result : null;
        set => txtPanelRows.Text = value.ToString();
    }

    public int? PanelColumns
    {
        get => int.TryParse(txtPanelColumns.Text, out var result) ? result : null;
        set => txtPanelColumns.Text = value.ToString();
    }

    public int? UpdateInterval
    {
        get => int.TryParse(txtUpdateInterval.Text, out var result) ? result : null;
        set => txtUpdateInterval.Text = value.ToString();
    }

    public int? MaxLockTime
    {
        get => int.TryParse(txtMaxLockTime.Text, out var result) ? result : null;
        set => txtMaxLockTime.Text = value.ToString();
    }

    public int? MaxLockCount
    {
        get => int.TryParse(txtMaxLockCount.Text, out var result) ? result : null;
        set => txtMaxLockCount.Text = value.ToString();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // Shows the AppName and HelpText resources together with the running assembly's version.
        MessageBox.Show($"{FindResource("AppName")} v{Assembly.GetExecutingAssembly().GetName().Version}\r\n" +
            $"{FindResource("HelpText")}");
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Errors from reading the settings are handled inside LoadSettings, and the native lookup
        // returns null instead of throwing.
        await LoadSettings();
    }
}
