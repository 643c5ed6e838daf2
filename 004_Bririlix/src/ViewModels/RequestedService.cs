using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Chrome;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using DeviceService;
using LibVLCSharp.Shared;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using NLog;
using ReactiveUI;
using System.Buffers.Text;
using System.ComponentModel.DataAnnotations;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UCBMonitorService;
using Bririlix.Configuration;
using Bririlix.Database;
using Bririlix.Views;
using Window = Avalonia.Controls.Window;

namespace Bririlix.ViewModels
{
    /// <summary>
    /// Service chosen from the main screen. Members take implicit values 0 to 5 in order, so
    /// inserting or reordering them changes every numeric value.
    /// </summary>
    public enum RequestedService
    {
        /// <summary>
        /// Value 0 and so the enum's default: an unassigned field reads as IMPORT_POG, not UNKNOWN.
        /// </summary>
        IMPORT_POG,
        MANAGE_POG,
        UCB_SETUP,
        SETTINGS,
        SERVICE_MENU,
        UNKNOWN
    }
}
