/*
 * Backs the editor for a CAN bus source, whose fields start from defaults or from a stored source
 * decoded by the settings codec. The device-handle choices are rebuilt when the adapter type
 * changes and again when serial ports arrive over IPC. Save merges the edited values with settings
 * the form does not show, encodes them into a new DTO that keeps the stored id and other settings
 * keys, and sends an upsert. Success raises Saved and failure shows an alert, while Cancel only
 * raises Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.CanBus;
using Norrelio.Services.Ipc;

namespace Norrelio.ViewModels;

public partial class CanBusSourceEditorViewModel : ObservableObject, ISourceEditorViewModel
{
    private readonly IIpcClient? _ipcClient;
    private readonly SourceDto? _originalSource;

    public string SourceType => "norrelio.plugin.canbus";

    public event Action? Saved;
    public event Action? Cancelled;

    [ObservableProperty]
    private string _name = "New CAN Bus Source";

    [ObservableProperty]
    private bool _enabled = true;

    [ObservableProperty]
    private CanAdapterType _adapterType = CanAdapterType.PcanUsb;

    [ObservableProperty]
    private string _deviceHandle = "PCAN_USBBUS1";

    [ObservableProperty]
    private int _bitrateKbps = 500;

    [ObservableProperty]
    private int _pollIntervalMs = 250;

    [ObservableProperty]
    private int _reconnectIntervalMs = 3000;

    [ObservableProperty]
    private string _notes = string.Empty;

    /// <summary>
    /// Every enum value except SocketCan is offered, so SocketCan cannot be picked here.
    /// </summary>
    public IEnumerable<CanAdapterType> AdapterTypes => Enum.GetValues(typeof(CanAdapterType)).Cast<CanAdapterType>().Where(t => t != CanAdapterType.SocketCan);
    public IEnumerable<int> CommonBitrates => new[] { 1000, 800, 500, 250, 125, 100, 50, 20, 10 };
    public ObservableCollection<string> AvailableDeviceHandles { get; } = new();

    [ObservableProperty]
    private bool _isSaving;

    private readonly List<string> _availableSerialPorts = new();

    public CanBusSourceEditorViewModel(IIpcClient? ipc, SourceDto? source)
    {
        _ipcClient = ipc;
        _originalSource = source;

        // Backing fields are written directly, so no change notifications fire and
        // OnAdapterTypeChanged does not run. The explicit UpdateDeviceHandles call below fills the
        // list instead.
        if (source != null)
        {
            _name = source.Name;
            _enabled = source.Enabled;
            _notes = source.Notes ?? string.Empty;

            var settings = CanBusSourceSettingsCodec.Decode(source);
            _adapterType = settings.AdapterType;
            // A stored source without a device handle falls back to the first PCAN USB channel.
            _deviceHandle = settings.DeviceHandle ?? "PCAN_USBBUS1";
            _bitrateKbps = settings.BitrateKbps;
            _pollIntervalMs = settings.PollIntervalMs;
            _reconnectIntervalMs = settings.ReconnectIntervalMs;
        }

        UpdateDeviceHandles();
        // The port load is not awaited, so the constructor returns at once. The method swallows
        // its own failures.
        _ = LoadAvailablePortsAsync();
    }

    private async Task LoadAvailablePortsAsync()
    {
        // Without an IPC client the serial port list stays empty, so ELM327 and SLCAN adapters
        // offer no handles.
        if (_ipcClient == null) return;
        try
        {
            var response = await _ipcClient.SendForPayloadAsync<GetAvailableSerialPortsRequest, GetAvailableSerialPortsResponse>(
                IpcCommand.GetAvailableSerialPorts, new GetAvailableSerialPortsRequest());
            if (response?.Ports != null)
            {
                // The bound collection is changed on the UI thread. If there is no current
                // application, the ports are dropped.
                System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                {
                    _availableSerialPorts.Clear();
                    _availableSerialPorts.AddRange(response.Ports);
                    UpdateDeviceHandles();
                });
            }
        }
        catch { }
    }

    partial void OnAdapterTypeChanged(CanAdapterType value)
    {
        UpdateDeviceHandles();
    }

    /// <summary>
    /// The current handle is kept when the rebuilt list contains it, and otherwise the first entry
    /// is chosen. For example, switching from PcanUsb with PCAN_USBBUS3 to Virtual selects
    /// VirtualBus1. For a serial adapter with no ports loaded yet, the list is empty and
    /// DeviceHandle stays unchanged.
    /// </summary>
    private void UpdateDeviceHandles()
    {
        var current = DeviceHandle;
        AvailableDeviceHandles.Clear();

        if (AdapterType == CanAdapterType.Elm327 || AdapterType == CanAdapterType.Slcan)
        {
            foreach (var port in _availableSerialPorts)
            {
                AvailableDeviceHandles.Add(port);
            }
        }
        else if (AdapterType == CanAdapterType.Virtual)
        {
            AvailableDeviceHandles.Add("VirtualBus1");
            AvailableDeviceHandles.Add("VirtualBus2");
        }
        else if (AdapterType == CanAdapterType.TcpBridge)
        {
            AvailableDeviceHandles.Add("127.0.0.1:10001");
            AvailableDeviceHandles.Add("raspberrypi:10001");
        }
        else
        {
            // This yields PCAN_USBBUS1 through PCAN_USBBUS8.
            for (int i = 1; i <= 8; i++)
            {
                AvailableDeviceHandles.Add($"PCAN_USBBUS{i}");
            }
        }

        if (!string.IsNullOrEmpty(current) && AvailableDeviceHandles.Contains(current))
        {
            DeviceHandle = current;
        }
        else if (AvailableDeviceHandles.Count > 0)
        {
            DeviceHandle = AvailableDeviceHandles[0];
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        // Without an IPC client, Save returns quietly and raises neither event.
        if (_ipcClient == null) return;

        IsSaving = true;
        try
        {
            // Settings the editor does not show are carried over from the stored source.
            var stored = _originalSource != null ? CanBusSourceSettingsCodec.Decode(_originalSource) : new CanBusSourceOptions();
            // AdapterType, DeviceHandle, BitrateKbps, PollIntervalMs, ReconnectIntervalMs and
            // Notes come from the form. The rest are copied from the stored settings, or from new
            // options defaults when there is no stored source.
            var options = new CanBusSourceOptions
            {
                AdapterType = AdapterType,
                DeviceHandle = DeviceHandle.Trim(),
                BitrateKbps = BitrateKbps,
                BitrateAutoDetect = stored.BitrateAutoDetect,
                CatalogPath = stored.CatalogPath,
                ResponseTimeoutMs = stored.ResponseTimeoutMs,
                PollIntervalMs = PollIntervalMs,
                ReconnectIntervalMs = ReconnectIntervalMs,
                Notes = Notes
            };

            // Keeping the stored id makes the upsert update the existing source, while a new
            // source gets a fresh id.
            var dto = new SourceDto
            {
                Id = _originalSource?.Id ?? Guid.NewGuid(),
                SourceType = "norrelio.plugin.canbus",
                Name = Name.Trim(),
                Enabled = Enabled,
                HostOrUrl = options.DeviceHandle,
                Notes = Notes.Trim(),
                Settings = new Dictionary<string, string>(_originalSource?.Settings ?? new())
            };

            // Runs after the DTO is built, so the encoded settings are written onto this DTO over a
            // copy of the stored ones, and keys of other owners are kept.
            CanBusSourceSettingsCodec.Encode(options, dto);

            var response = await _ipcClient.SendAsync(new IpcRequestEnvelope
            {
                Command = IpcCommand.UpsertSource,
                Payload = new UpsertSourceRequest { Source = dto },
                ClientId = "Norrelio.GUI"
            });

            // Any result code other than Success counts as a failure, and the editor then stays
            // open.
            if (response.Code == IpcResultCode.Success)
            {
                Saved?.Invoke();
            }
            else
            {
                await Services.DialogService.ShowAlertAsync("Save Failed", response.ErrorMessage ?? "Unknown error.");
            }
        }
        catch (Exception ex)
        {
            await Services.DialogService.ShowAlertAsync("Error", ex.Message);
        }
        finally
        {
            // The saving flag is cleared on every path, including failed sends and exceptions.
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();
}
