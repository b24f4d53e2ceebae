/*
 * Wraps one version summary as a display row whose properties read through to it, with a gray dot
 * and collapsed indicator unless set when the row is created.
 */
using System.Text.Json;
using MicLauncher.Models;
using MicLauncher.Services;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml;

namespace MicLauncher.Views
{
    public sealed class VersionRow
    {
        public VersionSummary Summary { get; init; }
        public string Id => Summary.Id;
        public string TypeName => Summary.TypeName;
        /// <summary>
        /// A default release time shows a dash; any other is converted to local time before
        /// formatting, so the printed day follows the local zone.
        /// </summary>
        public string DateText => Summary.ReleaseTime == default ? "—" : Summary.ReleaseTime.ToLocalTime().ToString("yyyy-MM-dd");
        public Brush DotBrush { get; init; } = new SolidColorBrush(Microsoft.UI.Colors.Gray);
        public Visibility InstalledVisibility { get; init; } = Visibility.Collapsed;
    }
}
