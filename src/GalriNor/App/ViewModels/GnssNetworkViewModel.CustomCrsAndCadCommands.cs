/*
 * Handles the user actions of the GNSS network view: deleting and editing user-defined coordinate
 * systems, queueing a CORS download, editing a station, running a CAD output action and saving the
 * project. Most actions first push the view state into Project, change Project or the stores, then
 * refresh options, logs and status properties. The CORS and CAD actions end by reprocessing the
 * network with ProcessNetworkAsync(true). Editing goes through optional dialog callbacks on cloned
 * objects, so cancelling leaves the originals unchanged.
 */
using Avalonia.Threading;
using BaselineProcessing;
using Core;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GalriNor.App.ViewModels;

public sealed partial class GnssNetworkViewModel : ViewModelBase
{
	public async Task DeleteCustomCrsAsync()
	{
		GnssCrsOption ? option;
		option = SelectedProjectCrsOption;
		// Only a selected user-defined option is deleted; otherwise the method does nothing.
		if ((option != null && option.IsUserDefined ? 1 : 0) != 0)
		{
			crsStore.Delete(option.Id);
			// Every project entry with the deleted id is removed, including any duplicates.
			Project.CustomCoordinateSystems.RemoveAll((CustomCoordinateSystemDefinition definition) => definition.Id == option.Id);
			Project.CoordinateMetadata.SelectedCustomCoordinateSystem = null;
			GnssCrsOption? baseOption = crsCatalog.FindById(option.BaseCrsId);
			// Fallback order is the deleted CRS's base, then the project's current EPSG code, then
			// the fixed "EPSG:7844" entry. If none is found, the old CRS id and datum fields
			// remain while the custom selection is already cleared.
			if (((baseOption ?? crsCatalog.FindById(Project.CoordinateMetadata.EpsgCode)) ?? crsCatalog.FindById("EPSG:7844")) is GnssCrsOption fallback)
			{
				Project.CoordinateMetadata.CrsId = fallback.Id;
				Project.CoordinateMetadata.EpsgCode = fallback.EpsgCode;
				Project.CoordinateMetadata.Datum = fallback.Datum;
				Project.CoordinateMetadata.Projection = fallback.Projection;
				Project.CoordinateMetadata.Zone = fallback.Zone;
			}

			// Options are rebuilt first so the deleted entry disappears. The transform is then
			// reapplied with the updated metadata, and the derived views are rebuilt from that
			// result.
			RebuildProjectCrsOptions();
			ApplyCoordinateTransform();
			RebuildDerivedViews();
			AppendLog("已删除自定义 CRS " + option.Name);
			await Task.CompletedTask;
		}

	}

	public async Task QueueCorsDownloadAsync()
	{
		PushStateToProject(true);
		string outputFolder;
		// Precedence is CorsOutputFolder, then OutputFolder, then a folder resolved from "GNSS".
		// For example, a blank CORS folder with a set OutputFolder uses OutputFolder.
		outputFolder = ((!string.IsNullOrWhiteSpace(CorsOutputFolder)) ? CorsOutputFolder : (string.IsNullOrWhiteSpace(OutputFolder) ? LayerNames.ResolveOutputFolder(new string[] { "GNSS" }) : OutputFolder));
		Project.CorsDownloadSettings.OutputFolder = outputFolder;
		GnssDownloadedFile downloaded;
		downloaded = new GnssDownloadedFile
		{
			SourceName = CorsSourceName,
			StationId = CorsStationId,
			FileKind = (IncludePreciseOrbitClock ? "精密星历" : "观测"),
			FilePath = outputFolder,
			Status = "Queued",
			Message = "已加入下载队列，规划连接到 CORS 官方下载。"
		};
		DownloadedFiles.Add(downloaded);
		SelectedDownloadedFile = downloaded;
		CorsDownloadStatusText = downloaded.SourceName + " / " + downloaded.StationId + " 已加入下载队列。";
		AppendLog($"已加入 CORS 下载队列：{downloaded.SourceName} / {downloaded.StationId} / {Project.CorsDownloadSettings.ObservationDate} / {Project.CorsDownloadSettings.DurationHours}h");
		PushStateToProject(true);
		// State is pushed again after the folder and queue entry are set, so that the reprocessing
		// sees them.
		await ProcessNetworkAsync(true);
	}

	private async Task SaveCustomCrsAsync(CustomCoordinateSystemDefinition definition)
	{
		// The editor works on a clone, so a cancelled edit (null) leaves the stored definition
		// untouched. Without an editor callback, the clone is saved as is.
		CustomCoordinateSystemDefinition editable = CustomCrsStore.CloneDefinition(definition);
		CustomCoordinateSystemDefinition? edited = RequestEditCustomCrsAsync == null ? editable : await RequestEditCustomCrsAsync(editable);
		if (edited == null)
		{
			return;
		}

		// The definition returned by the store, not the edited copy, is applied and logged.
		CustomCoordinateSystemDefinition saved = crsStore.Save(edited);
		ApplyCustomCrs(saved);
		AppendLog("已保存自定义 CRS " + saved.Name);
	}

	public async Task ApplyUserDefinedCrsAsync()
	{
		GnssCrsOption? gnssCrsOption;
		gnssCrsOption = SelectedProjectCrsOption;
		if (gnssCrsOption == null || !gnssCrsOption.IsUserDefined)
		{
			return;
		}

		CustomCoordinateSystemDefinition? customCoordinateSystemDefinition;
		// If no stored definition matches the option's id, nothing is saved.
		customCoordinateSystemDefinition = FindCustomCrs(gnssCrsOption.Id);
		if (customCoordinateSystemDefinition != null)
		{
			await SaveCustomCrsAsync(customCoordinateSystemDefinition);
		}
	}

	private async Task EditStationAsync()
	{
		GnssStation? selectedStation = SelectedStation;
		if (selectedStation == null)
		{
			await ShowMessageAsync("未选择站点", "请先在下拉框选择一个已有站点。");
		}
		else
		{
			string id = selectedStation.Id;
			GnssStationRole role = selectedStation.Role;
			// Changes reach the selected station only when the callback returns true. With no
			// callback, the station is still normalized and reselected unchanged.
			GnssStation target = CloneStation(selectedStation);
			if (RequestEditStationAsync != null)
			{
				if (!(await RequestEditStationAsync(target)))
				{
					return;
				}

				CopyStationFields(selectedStation, target);
			}

			// The id and role are captured before editing, but the name is read after the copy.
			// This lets reselection and the log use the edited name.
			string stationName = selectedStation.StationName;
			NormalizeStationRole(selectedStation);
			ReselectStation(id, stationName, role, true);
			AppendLog("已编辑站点：" + stationName + "。");
		}
	}

	private async Task RunCadActionAsync(LicenseFeature mode)
	{
		try
		{
			PushStateToProject(true);
			// Project state has already been pushed even when no CAD service is connected.
			if (RequestCadActionAsync == null)
			{
				await ReportProcessingFailureAsync("当前程序未连接 ACadSharp 输出服务，无法执行 CAD 操作。");
				return;
			}

			GnssValidationResult validation;
			validation = gnssValidator.Validate(Project);
			LogValidationResult(validation);
			if (!validation.IsValid)
			{
				await ReportProcessingFailureAsync(SummarizeValidationErrors(validation));
				return;
			}

			ControlActionPair request = new ControlActionPair(mode, SelectedTraverseControlA, SelectedTraverseControlB);
			GnssCadWorkspaceActionResult result;
			result = await RequestCadActionAsync(Project, request);
			AppendLog(result.Message);
			UpdateWorkspaceStatuses();
			RaiseStatusProperties();
			NotifyDownloadProperties();
			// The network is reprocessed even when the CAD action failed, before the failure is
			// reported.
			await ProcessNetworkAsync(true);
			if (!result.Succeeded)
			{
				await ReportProcessingFailureAsync(result.Message);
				return;
			}

			// Only LicenseFeature.First shows a success message. Other modes end after logging and
			// refreshing.
			if (mode == LicenseFeature.First)
			{
				ProcessingProgressText = "基线向量计算结果已写入 CAD 图层 BASELINE。";
				await ShowMessageAsync("CAD 输出已更新", BuildStatusSummary());
			}
		}
		catch (Exception ex)
		{
			await ReportProcessingFailureAsync(ex.Message);
		}
	}

	private async Task<bool> TrySaveProjectAsync()
	{
		// A project that already has a folder is treated as saved without any dialog.
		if (LayerNames.HasProjectFolder(Project))
		{
			LayerNames.Ensure(Project);
			RaiseStatusProperties();
			return true;
		}

		if (!(await RequestConfirmSaveProjectAsync()))
		{
			AppendLog("已取消保存项目。");
			return false;
		}

		if (RequestSaveProjectFileAsync == null)
		{
			await ShowMessageAsync("未配置项目保存", "当前主窗口未能沿用项目保存对话框，无法自动保存项目。请从主窗口重新启动工具后再保存。");
			AppendLog("项目保存失败：未配置文件保存对话框。");
			return false;
		}

		PushStateToProject(true);
		// A confirmed dialog still counts as cancelled unless the LayerNames.HasProjectFolder check passes
		// afterwards.
		if ((!(await RequestSaveProjectFileAsync(Project))) || !LayerNames.HasProjectFolder(Project))
		{
			AppendLog("已取消保存项目。");
			RaiseStatusProperties();
			return false;
		}

		LayerNames.Ensure(Project);
		RaiseStatusProperties();
		AppendLog("项目已保存：" + Project.OutputFolder);
		return true;
	}

	/// <summary>
	/// Yields paths lazily in this order: the base directory, the current directory, the current
	/// directory's Data folder, then up to six ancestors of the base directory, each plain and with
	/// Data. That gives at most 15 paths, which may repeat. The loop stops early at the filesystem
	/// root, where GetParent returns null.
	/// </summary>
	private static IEnumerable<string> GetCandidatePaths(string relativePath)
	{
		string text;
		text = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, relativePath));
		yield return text;
		text = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, relativePath));
		yield return text;
		text = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "Data", relativePath));
		yield return text;
		string currentDirectory = AppContext.BaseDirectory;
		for (int ancestorLevel = 0; ancestorLevel < 6; ancestorLevel++)
		{
			DirectoryInfo? directoryInfo;
			directoryInfo = Directory.GetParent(currentDirectory);
			if (directoryInfo == null)
			{
				break;
			}

			currentDirectory = directoryInfo.FullName;
			text = Path.GetFullPath(Path.Combine(currentDirectory, relativePath));
			yield return text;
			text = Path.GetFullPath(Path.Combine(currentDirectory, "Data", relativePath));
			yield return text;
		}
	}
}
