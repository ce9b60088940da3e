/*
 * Dialog that lists the chosen sample cells and asks how many hours to lock them. The constructor
 * copies the samples and fills the panel. Keystroke filtering and the OK handler together keep the
 * hours a positive whole number no larger than the configured limit. The caller reads LockTime
 * once DialogResult is true.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace MassLynxSampleMonitor;
/// <summary>
/// SelectionWindow.xaml 的交互逻辑
/// </summary>
public partial class SelectionWindow : Window
{
    /// <summary>
    /// 最长锁定时长
    /// </summary>
    public static TimeSpan MaxLockTime => ConfigSettings.CurrentSettings.MaxLockTimeSpan;
    /// <summary>
    /// 选中的样品
    /// </summary>
    public SampleCell[] SelectedSamples { get; set; }
    /// <summary>
    /// 锁定时长
    /// </summary>
    public int LockTime { get; set; }
    /// <summary>
    /// ConfigSettings.ReadSettings(true) must have succeeded first, because MaxLockTime
    /// dereferences CurrentSettings, which is null until then.
    /// </summary>
    public SelectionWindow(IEnumerable<SampleCell> sampleCells)
    {
        InitializeComponent();
        SelectedSamples = sampleCells.ToArray();
        // A fixed 24 is set here, whatever the configured maximum is; the OK handler overwrites it
        // with the typed value.
        LockTime = 24;
        DisplaySamples();
        MaxLockTimeTip.Text = $"最大锁定时长{MaxLockTime.TotalHours}小时";
    }

    private void DisplaySamples()
    {
        SamplesContainer.Children.Clear();
        foreach (var item in SelectedSamples)
        {
            var textBlock = new TextBlock
            {
                Text = item.CellString,
                Margin = new Thickness(5),
                FontSize = 14,
            };
            SamplesContainer.Children.Add(textBlock);
        }
    }

    /// <summary>
    /// Rejects the whole composed text if any character is not a digit, so input such as "1a" is
    /// dropped in full.
    /// </summary>
    private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        string text = e.Text;
        for (int i = 0; i < text.Length; i++)
        {
            if (!Char.IsDigit(text[i]))
            {
                e.Handled = true;
                return;
            }
        }
    }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
        // TryParse fails on empty text or values beyond int range, such as "99999999999", and the
        // generic invalid-input message is shown.
        if (int.TryParse(txtLockTime.Text, out int lockTime))
        {
            // The range is inclusive at the top: with a 24-hour limit, 24 is accepted, while 25
            // and 0 are refused.
            if (lockTime > 0 && lockTime <= MaxLockTime.TotalHours)
            {
                LockTime = lockTime;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show($"锁定时长必须大于0且小于等于{MaxLockTime.TotalHours}小时", FindResource("ErrorTitle")?.ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        else
        {
            MessageBox.Show(FindResource("ErrorInvalidLockTime")?.ToString(), FindResource("ErrorTitle")?.ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
