/*
 * Backs the set-out point export dialog with a bindable mode, point range, output path and
 * decimal-place text, plus five commands. Every command except Browse turns the current inputs
 * into a result through BuildResult and passes it to RequestClose, so the subscribing host decides
 * how to close the dialog and act. Browse goes through the host-supplied PickOutputFileAsync
 * delegate and only updates the path.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Localization;
using GalriNor.App.Helpers;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class ExportSetoutPointsDialogViewModel : ViewModelBase
{
	private ExportSetoutPointsMode mode;

	private readonly ICommand browseCommand;

	private readonly ICommand closeCommand;

	private readonly ICommand exportCommand;

	private readonly ICommand openFolderCommand;

	private readonly ICommand bluetoothSendCommand;

	private string startPoint = StringTable.JL();

	private string endPoint = string.Empty;

	private string outputFilePath = string.Empty;

	private string decimalPlaces = StringTable.aZr();

	public event Action<ExportSetoutPointsDialogResult>? RequestClose;

	/// <summary>
	/// Host-supplied file picker that receives the current path; the default returns null, so
	/// Browse leaves the path unchanged until a real picker is assigned.
	/// </summary>
	public Func<string, Task<string?>> PickOutputFileAsync { get; set; } = _ => Task.FromResult<string?>(null);

	public ICommand BrowseCommand => browseCommand;

	public ICommand CloseCommand => closeCommand;

	public ICommand ExportCommand => exportCommand;

	public ICommand OpenFolderCommand => openFolderCommand;

	public ICommand BluetoothSendCommand => bluetoothSendCommand;

	public bool IsAllMode
	{
		get
		{
			return mode == ExportSetoutPointsMode.All;
		}
		// Setting false is ignored, and the mode only changes when a flag is set true, so a radio
		// button being unchecked cannot clear the selection.
		set
		{
			if (value)
			{
				Mode = ExportSetoutPointsMode.All;
			}
		}
	}

	public bool IsRangeMode
	{
		get
		{
			return mode == ExportSetoutPointsMode.Range;
		}
		set
		{
			if (value)
			{
				Mode = ExportSetoutPointsMode.Range;
			}
		}
	}

	public ExportSetoutPointsMode Mode
	{
		get
		{
			return mode;
		}
		set
		{
			// Raises the derived flags only on an actual change, so both radio bindings and the
			// range inputs refresh together.
			if (SetProperty(ref mode, value, nameof(Mode)))
			{
				OnPropertyChanged(nameof(IsAllMode));
				OnPropertyChanged(nameof(IsRangeMode));
				OnPropertyChanged(nameof(IsRangeEnabled));
			}
		}
	}

	public bool IsRangeEnabled => Mode == ExportSetoutPointsMode.Range;

	public string StartPoint
	{
		get
		{
			return startPoint;
		}
		set
		{
			SetProperty(ref startPoint, value, nameof(StartPoint));
		}
	}

	public string EndPoint
	{
		get
		{
			return endPoint;
		}
		set
		{
			SetProperty(ref endPoint, value, nameof(EndPoint));
		}
	}

	public string OutputFilePath
	{
		get
		{
			return outputFilePath;
		}
		set
		{
			SetProperty(ref outputFilePath, value, nameof(OutputFilePath));
		}
	}

	public string DecimalPlaces
	{
		get
		{
			return decimalPlaces;
		}
		set
		{
			SetProperty(ref decimalPlaces, value, nameof(DecimalPlaces));
		}
	}

	public ExportSetoutPointsDialogViewModel()
	{
		browseCommand = new RelayCommand(OnBrowse, null);
		closeCommand = new RelayCommand(OnClose, null);
		exportCommand = new RelayCommand(OnExport, null);
		openFolderCommand = new RelayCommand(OnOpenFolder, null);
		bluetoothSendCommand = new RelayCommand(OnBluetoothSend, null);
	}

	/// <summary>
	/// Parses the free-text fields with fallbacks instead of failing: a missing or non-positive
	/// start becomes 1 and end becomes int.MaxValue, while decimals fall back to 2 and are then
	/// clamped to 0–8, so "12" gives 8 and "-1" gives 2.
	/// </summary>
	public ExportSetoutPointsDialogResult BuildResult(ExportSetoutPointsDialogAction action)
	{
		int start = ParsePositive(StartPoint, 1);
		int end = ParsePositive(EndPoint, int.MaxValue);
		int decimals = Math.Clamp(ParseNonNegative(DecimalPlaces, 2), 0, 8);
		// All mode discards any typed range, so the result always spans from 1 to int.MaxValue.
		if (Mode == ExportSetoutPointsMode.All)
		{
			start = 1;
			end = int.MaxValue;
		}
		return new ExportSetoutPointsDialogResult(action, Mode, start, end, OutputFilePath.Trim(), decimals);
	}

	private async Task BrowseAsync()
	{
		string? result = await PickOutputFileAsync(OutputFilePath);
		// A null or blank result, such as from a cancelled picker, keeps the existing path.
		if (!string.IsNullOrWhiteSpace(result))
		{
			OutputFilePath = result;
		}
	}

	private static int ParsePositive(string text, int fallback)
	{
		if (!int.TryParse(text, out var result) || result <= 0)
		{
			return fallback;
		}
		return result;
	}

	private static int ParseNonNegative(string text, int fallback)
	{
		if (!int.TryParse(text, out var result) || result < 0)
		{
			return fallback;
		}
		return result;
	}

	private async void OnBrowse(object? parameter)
	{
		await BrowseAsync();
	}

	private void OnClose(object? parameter)
	{
		// With no subscriber to RequestClose, this command and the others below do nothing.
		RequestClose?.Invoke(BuildResult(ExportSetoutPointsDialogAction.Cancel));
	}

	private void OnExport(object? parameter)
	{
		RequestClose?.Invoke(BuildResult(ExportSetoutPointsDialogAction.Export));
	}

	private void OnOpenFolder(object? parameter)
	{
		RequestClose?.Invoke(BuildResult(ExportSetoutPointsDialogAction.OpenFolder));
	}

	private void OnBluetoothSend(object? parameter)
	{
		RequestClose?.Invoke(BuildResult(ExportSetoutPointsDialogAction.BluetoothSend));
	}
}
