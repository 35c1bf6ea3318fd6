using CloudSync2;
using Localization;
using Platform;
using GalriNor.App.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace GalriNor.App.Services.Project
{
	/// <summary>
	/// Android 프로젝트 저장 루트 경로를 관리한다.
	/// SAF의 content uri를 File API처럼 재귀 순회하지 않고 로컬 디렉터리 경로를 선택 시점에 변환한다.
	/// </summary>
	public sealed class AndroidProjectStorageService : IProjectStorageService
	{
		/// <summary>
		/// Android 앱 전용 기본 프로젝트 루트 폴더명
		/// </summary>
		public const string AndroidProjectRootDirectoryName = "Projects";
		private readonly AppSettings appSettings;
		private readonly SettingsStore appSettingsService;
		/// <summary>
		/// Android 외부 저장 정책상 public 폴더로 간주한다.
		/// </summary>
		public bool IsAndroidPublicStorage => true;
		/// <summary>
		/// 기존 전체 공개 경로 기본값이 남아 있는지 판별하기 위한 이전 폴더명
		/// </summary>
		private static readonly string[] LegacyAndroidProjectRootDirectoryNames =
		{
			StringTable.eBm(),
			StringTable.eBg(),
			StringTable.eBh(),
		};

		/// <summary>
		/// 이전 기본 프로젝트 루트 폴더명
		/// </summary>
		private static string WrongDefaultProjectRootDirectoryName => StringTable.eBg();

		/// <summary>
		/// AndroidProjectStorageService를 초기화한다.
		/// </summary>
		/// <param name="appSettings">앱 설정</param>
		/// <param name="appSettingsService">앱 설정 저장 서비스</param>
		public AndroidProjectStorageService(AppSettings appSettings, SettingsStore appSettingsService, IPathProvider? platformStorageService = null)
		{
			this.appSettings = appSettings;
			this.appSettingsService = appSettingsService;
			// Earlier settings can lack the Android storage section; filling it here lets every
			// later member read its fields without null checks.
			this.appSettings.AndroidProjectStorage ??= new AndroidProjectStorageSettings();
		}

		/// <summary>
		/// 현재 프로젝트 루트 경로를 계산한다.
		/// </summary>
		/// <returns>프로젝트 루트 경로</returns>
		public string GetStorageRoot()
		{
			// Repeated because the settings object is shared and its storage section may have been
			// reset to null since construction.
			this.appSettings.AndroidProjectStorage ??= new AndroidProjectStorageSettings();
			if(!string.IsNullOrWhiteSpace(this.appSettings.AndroidProjectStorage.ProjectRootPath) == true)
			{
				string savedProjectRootPath = NormalizePathInputCore(this.appSettings.AndroidProjectStorage.ProjectRootPath);
				bool isUserSelectedFolder = this.appSettings.AndroidProjectStorage.UserSelectedFolder;
				bool isDefaultProjectRootPath = IsDefaultProjectRootPath(savedProjectRootPath);
				if(isDefaultProjectRootPath == true)
				{
					// A saved root under a known old default name is rebuilt as the current
					// default; saved paths are remapped before the writability probe, so recent
					// and favourite entries already point at the new root even if that probe
					// fails.
					string fixedProjectRootPath = BuildDefaultProjectRootPath(savedProjectRootPath);
					MigrateProjectRootPath(savedProjectRootPath, fixedProjectRootPath);
					if(IsProjectRootWriteable(fixedProjectRootPath) == true)
					{
						string migratedRootPath;
						// Only folders under one of the legacy names are moved as a whole; other
						// default-looking roots keep their files where they are.
						if(CanMigrateProjectRootPathByDirectoryMove(savedProjectRootPath) == true)
						{
							if(TryMoveExistingProjectRootPath(savedProjectRootPath, fixedProjectRootPath, out migratedRootPath) == false
								&& Directory.Exists(savedProjectRootPath) == true
								&& IsSamePath(savedProjectRootPath, fixedProjectRootPath) == false)
							{
								// The projects stay in the old folder, so saved paths point back at it.
								MigrateProjectRootPath(fixedProjectRootPath, savedProjectRootPath);
								return savedProjectRootPath;
							}
						}

						// The new default becomes the saved root once its contents are in place.
						SetProjectRootBase(fixedProjectRootPath);
						return fixedProjectRootPath;
					}
				}

				// A folder picked by the user is returned even when the probe would fail, because
				// a picker grant can allow access that the file probe does not see. A non-picked
				// root under a legacy name always falls through to the default.
				if(isUserSelectedFolder == true || CanMigrateProjectRootPathByDirectoryMove(savedProjectRootPath) == false)
				{
					if(isUserSelectedFolder == true || IsProjectRootWriteable(savedProjectRootPath) == true)
					{
						return savedProjectRootPath;
					}
				}
			}

			// Reached when nothing usable is saved; the default is stored only after it passes the
			// write probe.
			string fallbackProjectRootPath = BuildDefaultProjectRootPath();
			if(IsProjectRootWriteable(fallbackProjectRootPath) == true)
			{
				SetProjectRootBase(fallbackProjectRootPath);
				return fallbackProjectRootPath;
			}

			// Empty means no writable root could be found, and callers must treat it as that.
			return string.Empty;
		}

		/// <summary>
		/// Android 저장 기준에 맞춰 개별 파일 경로를 프로젝트 상대 경로로 변환한다.
		/// </summary>
		/// <param name="filePath">파일 경로</param>
		/// <returns>프로젝트 상대 경로</returns>
		public string GetProjectPath(string filePath)
		{
			if(string.IsNullOrWhiteSpace(filePath) == true)
				return StringTable.eBH();

			// Backslashes become forward slashes first so the marker search gives the same result
			// for either separator style.
			string normalizedPath = filePath.Replace('\\', '/');
			int relativeStartIndex = normalizedPath.IndexOf(StringTable.eaU(), StringComparison.OrdinalIgnoreCase);
			if(relativeStartIndex < 0)
				return normalizedPath;

			// The part after the marker's first character is returned, so the result starts just
			// past where the marker was found.
			return normalizedPath[(relativeStartIndex + 1)..];
		}

		/// <summary>Android 표시 경로를 실제 로컬 파일 경로로 변환한다.</summary>
		/// <param name="displayPath">Android 설정의 표시용 프로젝트 루트 경로</param>
		/// <returns>실제 프로젝트 루트 경로</returns>
		public static string NormalizeProjectPath(string displayPath)
		{
			if(string.IsNullOrWhiteSpace(displayPath) == true)
				return string.Empty;

			string trimmedPath = displayPath.Trim();
			// Converters run in order picker address, default-relative path, arrow path. The first
			// match wins, and anything left over is treated as a plain file path.
			if(TryGetLocalPathFromAndroidStorageUri(trimmedPath, out string actualPath) == true)
				return Path.GetFullPath(actualPath);

			if(TryGetLocalPathFromDefaultRelativePath(trimmedPath, out actualPath) == true)
				return Path.GetFullPath(actualPath);

			if(TryGetLocalPathFromArrowPath(trimmedPath, out actualPath) == true)
				return Path.GetFullPath(actualPath);

			return Path.GetFullPath(trimmedPath);
		}

		/// <summary>
		/// 프로젝트 루트 폴더 아래에서 사용할 프로젝트 이름을 결정한다.
		/// </summary>
		/// <param name="baseFolderPath">프로젝트 루트 폴더명 또는 공개 폴더명</param>
		/// <param name="folderName">프로젝트 폴더명</param>
		/// <returns>프로젝트 경로</returns>
		public string ResolveUniqueProjectName(string baseFolderPath, string folderName)
		{
			return ProjectStorageNaming.ResolveUniqueName(baseFolderPath, folderName);
		}

		/// <summary>
		/// Android 프로젝트 루트 경로와 폴더 접근 권한 상태를 저장한다.
		/// </summary>
		/// <param name="projectRootPath">프로젝트 루트 경로</param>
		/// <param name="isUserSelectedFolder">사용자가 폴더 선택 도구로 고른 경로인지 여부</param>
		public void SaveProjectFolder(string projectRootPath, bool isUserSelectedFolder, string? folderBookmark = null)
		{
			if(string.IsNullOrWhiteSpace(projectRootPath) == true)
				return;

			string normalizedProjectRootPath = NormalizePathInputCore(projectRootPath);
			if(string.IsNullOrWhiteSpace(normalizedProjectRootPath) == true)
				return;

			this.appSettings.AndroidProjectStorage ??= new AndroidProjectStorageSettings();
			this.appSettings.AndroidProjectStorage.ProjectRootPath = normalizedProjectRootPath;
			if(string.IsNullOrWhiteSpace(folderBookmark) == false)
			{
				// A bookmark is replaced only when one is passed, so calling with null keeps the
				// bookmark already saved.
				this.appSettings.AndroidProjectStorage.ProjectRootBookmark = NormalizeProjectRootPath(folderBookmark);
			}
			this.appSettings.AndroidProjectStorage.UserSelectedFolder = isUserSelectedFolder;
			this.appSettingsService.Save(this.appSettings);
		}

		/// <summary>
		/// 프로젝트 폴더를 만들고 저장 경로 상태를 갱신한다.
		/// </summary>
		/// <param name="createResult">생성 경로 정보</param>
		/// <param name="cancellationToken">취소 토큰</param>
		/// <returns>비동기 작업</returns>
		public Task SaveProjectAsync(CreateProjectResult createResult, CancellationToken cancellationToken = default)
		{
			ArgumentNullException.ThrowIfNull(createResult);
			cancellationToken.ThrowIfCancellationRequested();

			Directory.CreateDirectory(createResult.ProjectDirectory);

			// The picked-folder flag is kept only when the new parent matches the saved root; any
			// other parent is stored as not picked.
			bool isUserSelectedFolder = this.appSettings.AndroidProjectStorage?.UserSelectedFolder == true
				&& IsSamePath(this.appSettings.AndroidProjectStorage.ProjectRootPath, createResult.ParentDirectory);
			SaveProjectFolder(createResult.ParentDirectory, isUserSelectedFolder, folderBookmark: null);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Android 앱 전용 기본 프로젝트 루트 경로를 생성한다.
		/// </summary>
		/// <param name="relatedPath">저장소 URI 또는 기존 파일 경로</param>
		/// <returns>기본 프로젝트 루트 경로</returns>
		private static string BuildDefaultProjectRootPath(string? relatedPath = null)
		{
			// When no app data folder is found, the base is taken from an ancestor of the related
			// path that has the default root name. With neither, the result is empty.
			string? appDataDirectory = TryGetAndroidAppDataDirectory();
			if(string.IsNullOrWhiteSpace(appDataDirectory) == true
				&& TryGetDefaultProjectRootBaseFromRelatedPath(relatedPath, out string relatedProjectRootPath) == true)
			{
				appDataDirectory = relatedProjectRootPath;
			}

			if(string.IsNullOrWhiteSpace(appDataDirectory) == true)
			{
				return string.Empty;
			}

			return Path.Combine(appDataDirectory, StringTable.ZU(), StringTable.Zu());
		}

		/// <summary>
		/// Android 앱 전용 데이터 디렉터리를 구한다.
		/// </summary>
		/// <returns>앱 전용 데이터 디렉터리, 확인할 수 없으면 null</returns>
		private static string? TryGetAndroidAppDataDirectory()
		{
			return null;
		}

		/// <summary>
		/// 프로젝트 루트 경로 기준값을 기본 경로의 부모 폴더로 저장한다.
		/// </summary>
		/// <param name="projectRootPath">프로젝트 루트 경로</param>
		private void SetProjectRootBase(string projectRootPath)
		{
			this.appSettings.AndroidProjectStorage ??= new AndroidProjectStorageSettings();
			// Stored as a full path with the picked-folder flag and bookmark cleared, so later
			// runs treat the root as the app default.
			this.appSettings.AndroidProjectStorage.ProjectRootPath = Path.GetFullPath(projectRootPath);
			this.appSettings.AndroidProjectStorage.ProjectRootBookmark = string.Empty;
			this.appSettings.AndroidProjectStorage.UserSelectedFolder = false;
			this.appSettingsService.Save(this.appSettings);
		}

		/// <summary>
		/// 전달된 경로가 기존 기본 프로젝트 루트 경로인지 확인한다.
		/// </summary>
		/// <param name="projectRootPath">프로젝트 루트 경로</param>
		/// <returns>기본 프로젝트 루트 경로 여부</returns>
		private static bool IsDefaultProjectRootPath(string projectRootPath)
		{
			// An empty path counts as default, so a missing setting is sent down the rebuild
			// branch.
			if(string.IsNullOrWhiteSpace(projectRootPath) == true)
				return true;

			string leafDirectoryName = Path.GetFileName(Path.TrimEndingDirectorySeparator(projectRootPath));
			return string.Equals(leafDirectoryName, WrongDefaultProjectRootDirectoryName, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(leafDirectoryName, LegacyAndroidProjectRootDirectoryNames[2], StringComparison.OrdinalIgnoreCase)
				|| string.Equals(leafDirectoryName, StringTable.rO(), StringComparison.OrdinalIgnoreCase)
				|| StorageBootstrapper.IsIgnoredPath(projectRootPath) == true;
		}

		/// <summary>
		/// 설정에 저장된 프로젝트 루트, 최근 파일, 즐겨찾기 폴더 경로를 새 프로젝트 루트 기준으로 바꾼다.
		/// </summary>
		/// <param name="currentRootPath">기존 프로젝트 루트 경로</param>
		/// <param name="targetRootPath">새 기본 프로젝트 루트 경로</param>
		private void MigrateProjectRootPath(string currentRootPath, string targetRootPath)
		{
			if(string.IsNullOrWhiteSpace(currentRootPath) == true || string.IsNullOrWhiteSpace(targetRootPath) == true)
				return;

			this.appSettings.AndroidProjectStorage ??= new AndroidProjectStorageSettings();
			if(TryRemapPath(this.appSettings.AndroidProjectStorage.ProjectRootPath, currentRootPath, targetRootPath, out string remappedRootPath) == true)
			{
				this.appSettings.AndroidProjectStorage.ProjectRootPath = remappedRootPath;
				this.appSettings.AndroidProjectStorage.ProjectRootBookmark = string.Empty;
				this.appSettings.AndroidProjectStorage.UserSelectedFolder = false;
			}

			// The bookmark is normalized even when the root was not remapped, so old folder names
			// in it are replaced.
			this.appSettings.AndroidProjectStorage.ProjectRootBookmark = NormalizeProjectRootPath(this.appSettings.AndroidProjectStorage.ProjectRootBookmark);
			this.appSettings.RecentFiles = RemapPaths(this.appSettings.RecentFiles, currentRootPath, targetRootPath);
			this.appSettings.OpenProjectFavoriteFolders = RemapPaths(this.appSettings.OpenProjectFavoriteFolders, currentRootPath, targetRootPath);
		}

		/// <summary>
		/// 경로 목록을 새 프로젝트 루트 기준으로 바꾸고 중복을 제거한다.
		/// </summary>
		/// <param name="paths">경로 목록</param>
		/// <param name="currentRootPath">기존 프로젝트 루트 경로</param>
		/// <param name="targetRootPath">새 프로젝트 루트 경로</param>
		/// <returns>변환된 경로 목록</returns>
		private static List<string> RemapPaths(IEnumerable<string>? paths, string currentRootPath, string targetRootPath)
		{
			List<string> remappedPaths = new List<string>();
			foreach(string path in paths ?? Array.Empty<string>())
			{
				if(string.IsNullOrWhiteSpace(path) == true)
					continue;

				string remappedPath = TryRemapPath(path, currentRootPath, targetRootPath, out string movedPath) == true
					? movedPath
					: NormalizeProjectRootPath(path);
				// Duplicates are compared case-insensitively and the first occurrence is kept. For
				// example, two recent entries that differ only in case, after remapping, end up as
				// one.
				if(remappedPaths.Any(existingPath => string.Equals(existingPath, remappedPath, StringComparison.OrdinalIgnoreCase)) == false)
				{
					remappedPaths.Add(remappedPath);
				}
			}

			return remappedPaths;
		}

		/// <summary>
		/// 기존 프로젝트 루트 아래의 경로를 새 프로젝트 루트 아래의 경로로 바꾼다.
		/// </summary>
		/// <param name="path">변환할 경로</param>
		/// <param name="currentRootPath">기존 프로젝트 루트 경로</param>
		/// <param name="targetRootPath">새 프로젝트 루트 경로</param>
		/// <param name="remappedPath">변환된 경로</param>
		/// <returns>변환 여부</returns>
		private static bool TryRemapPath(string? path, string currentRootPath, string targetRootPath, out string remappedPath)
		{
			// On any failure the output is the input unchanged, so callers can use it either way.
			remappedPath = path ?? string.Empty;
			if(string.IsNullOrWhiteSpace(path) == true)
				return false;

			string normalizedPath = NormalizePathInputCore(path);
			if(string.IsNullOrWhiteSpace(normalizedPath) == true)
				return false;

			try
			{
				normalizedPath = Path.GetFullPath(normalizedPath);
				currentRootPath = Path.GetFullPath(currentRootPath);
				targetRootPath = Path.GetFullPath(targetRootPath);
			}
			catch
			{
				// Any path that cannot be resolved is left unmapped rather than aborting the whole
				// list.
				return false;
			}

			if(IsSamePath(normalizedPath, currentRootPath) == true)
			{
				remappedPath = targetRootPath;
				return true;
			}

			// Adding the separator prevents a sibling with the same starting letters from
			// matching; a root of /a/Proj will not capture /a/ProjOld.
			string currentRootPrefix = Path.TrimEndingDirectorySeparator(currentRootPath) + Path.DirectorySeparatorChar;
			if(normalizedPath.StartsWith(currentRootPrefix, StringComparison.OrdinalIgnoreCase) == false)
				return false;

			remappedPath = Path.Combine(targetRootPath, normalizedPath[currentRootPrefix.Length..]);
			return true;
		}

		/// <summary>
		/// 경로의 폴더명이 이전 기본 프로젝트 루트 폴더명 중 하나인지 확인한다.
		/// </summary>
		/// <param name="currentRootPath">현재 프로젝트 루트 경로</param>
		/// <returns>디렉터리 이동 보정 우선 여부</returns>
		private static bool CanMigrateProjectRootPathByDirectoryMove(string currentRootPath)
		{
			string folderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(currentRootPath));
			return LegacyAndroidProjectRootDirectoryNames.Any(name => string.Equals(folderName, name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// 기존 프로젝트 루트를 새 위치로 폴더째 이동한다.
		/// </summary>
		/// <param name="currentRootPath">기존 프로젝트 루트 경로</param>
		/// <param name="targetRootPath">새 프로젝트 루트 경로</param>
		/// <param name="migratedRootPath">이동 완료 시 이동된 프로젝트 루트 경로</param>
		/// <returns>이동 성공 여부</returns>
		private bool TryMoveExistingProjectRootPath(string currentRootPath, string targetRootPath, out string migratedRootPath)
		{
			migratedRootPath = string.Empty;
			if(string.IsNullOrWhiteSpace(currentRootPath) == true)
				return false;

			if(string.IsNullOrWhiteSpace(targetRootPath) == true)
				return false;

			string currentRootFullPath = Path.GetFullPath(currentRootPath);
			string targetRootFullPath = Path.GetFullPath(targetRootPath);
			migratedRootPath = targetRootFullPath;
			// No move happens when source and target are the same or the source is gone, but saved
			// paths are still remapped to the target.
			if(IsSamePath(currentRootFullPath, targetRootFullPath) == true
				|| Directory.Exists(currentRootFullPath) == false)
			{
				MigrateProjectRootPath(currentRootFullPath, targetRootFullPath);
				return false;
			}

			try
			{
				// Order matters here: contents are moved first, then the emptied source is
				// removed, then settings are remapped and saved. A failure partway through leaves
				// the files already moved and the settings unchanged.
				Directory.CreateDirectory(targetRootFullPath);
				MoveProjectDirectoryContents(currentRootFullPath, targetRootFullPath);
				TryRemoveEmptyDirectory(currentRootFullPath);
				MigrateProjectRootPath(currentRootFullPath, targetRootFullPath);
				this.appSettingsService.Save(this.appSettings);
				AppLogger.WriteLog(StringTable.eBI() + targetRootFullPath + StringTable.aRH());
				return true;
			}
			catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is SecurityException)
			{
				AppLogger.LogException(ex, StringTable.eBi() + currentRootFullPath + StringTable.cQZ() + targetRootFullPath);
				return false;
			}
		}

		/// <summary>
		/// 프로젝트 루트 하위의 바로 아래 항목들을 새 루트로 이동한다.
		/// </summary>
		/// <param name="sourceRootPath">원본 루트 경로</param>
		/// <param name="targetRootPath">대상 루트 경로</param>
		private static void MoveProjectDirectoryContents(string sourceRootPath, string targetRootPath)
		{
			foreach(string sourceFilePath in Directory.EnumerateFiles(sourceRootPath))
			{
				// Files never overwrite existing ones; a free name is chosen instead.
				string targetFilePath = BuildAvailableMigrationPath(Path.Combine(targetRootPath, Path.GetFileName(sourceFilePath)));
				File.Move(sourceFilePath, targetFilePath);
			}

			foreach(string sourceDirectoryPath in Directory.EnumerateDirectories(sourceRootPath))
			{
				string targetDirectoryPath = Path.Combine(targetRootPath, Path.GetFileName(sourceDirectoryPath));
				// A directory with the same name is merged item by item; otherwise it is moved
				// whole.
				if(Directory.Exists(targetDirectoryPath) == false)
				{
					Directory.Move(sourceDirectoryPath, targetDirectoryPath);
					continue;
				}

				MoveProjectDirectoryContents(sourceDirectoryPath, targetDirectoryPath);
				TryRemoveEmptyDirectory(sourceDirectoryPath);
			}
		}

		/// <summary>
		/// 경로가 이미 존재할 때 자동 이동을 안전하게 수행할 수 있는 경로를 만든다.
		/// </summary>
		/// <param name="candidatePath">후보 경로</param>
		/// <returns>실제로 사용할 경로</returns>
		private static string BuildAvailableMigrationPath(string candidatePath)
		{
			if(File.Exists(candidatePath) == false && Directory.Exists(candidatePath) == false)
				return candidatePath;

			string? parentPath = Path.GetDirectoryName(candidatePath) ?? string.Empty;
			string fileName = Path.GetFileNameWithoutExtension(candidatePath);
			string extension = Path.GetExtension(candidatePath);
			// Tries suffixes 1 to 999, for example "a" + separator + "1" + ".txt". After that it
			// falls back to a GUID suffix so a name is always returned.
			for(int index = 1; index < 1000; index++)
			{
				string nextCandidatePath = Path.Combine(parentPath, $"{fileName}{StringTable.eBJ()}{index.ToString()}{extension}");
				if(File.Exists(nextCandidatePath) == false && Directory.Exists(nextCandidatePath) == false)
					return nextCandidatePath;
			}

			return Path.Combine(parentPath, $"{fileName}{StringTable.eBJ()}{Guid.NewGuid().ToString()}{extension}");
		}

		/// <summary>
		/// 디렉터리가 비어 있으면 삭제한다.
		/// </summary>
		/// <param name="directoryPath">검사할 디렉터리 경로</param>
		private static void TryRemoveEmptyDirectory(string directoryPath)
		{
			if(Directory.Exists(directoryPath) == false)
				return;

			if(Directory.EnumerateFileSystemEntries(directoryPath).Any() == true)
				return;

			// A non-recursive delete, and only after the emptiness check, so no content is ever
			// removed.
			Directory.Delete(directoryPath, false);
		}

		/// <summary>
		/// 저장된 프로젝트 루트 경로를 파일 API 기준의 실제 경로로 정규화한다.
		/// Android SAF content uri는 File API 기반 코드에서 직접 재귀 순회하지 않고 로컬 디렉터리 경로로 변환한다.
		/// </summary>
		/// <param name="projectRootPath">프로젝트 루트 경로</param>
		/// <returns>정규화된 프로젝트 루트 경로</returns>
		private static string NormalizePathInputCore(string projectRootPath)
		{
			if(string.IsNullOrWhiteSpace(projectRootPath) == true)
				return string.Empty;

			string trimmedPath = projectRootPath.Trim();
			if(IsAndroidStorageUriPath(trimmedPath) == true)
			{
				// An address that looks like a picker address but cannot be converted yields
				// empty, not a file path built from the raw text.
				if(TryGetLocalPathFromAndroidStorageUri(trimmedPath, out string localPath) == false)
					return string.Empty;

				return Path.GetFullPath(localPath);
			}

			return NormalizeProjectPath(trimmedPath);
		}

		/// <summary>
		/// Android 저장 URI 또는 파일 경로를 파일 API가 직접 사용할 수 있는 Android 내부 저장소 로컬 경로로 변환한다.
		/// </summary>
		/// <param name="storageUri">Android 폴더 선택으로 얻은 저장소 URI</param>
		/// <returns>실제 로컬 폴더 경로</returns>
		public static string GetLocalPathFromUri(Uri? storageUri)
		{
			if(storageUri == null)
				return string.Empty;

			if(TryGetLocalPathFromAndroidStorageUri(storageUri.ToString(), out string localPath) == true)
				return localPath;

			// The unescaped local part is tried as a second form when the full address string does
			// not match.
			if(TryGetLocalPathFromAndroidStorageUri(Uri.UnescapeDataString(storageUri.LocalPath), out localPath) == true)
				return localPath;

			string fileApiPath = Uri.UnescapeDataString(storageUri.LocalPath);
			// Addresses that remain in picker form yield empty so that they are never used as file
			// paths.
			if(IsAndroidStorageUriPath(fileApiPath) == true)
				return string.Empty;

			return NormalizeProjectPath(fileApiPath);
		}

		/// <summary>
		/// Android SAF tree path를 파일 경로로 변환한다.
		/// </summary>
		/// <param name="pathText">Android 저장 경로 문자열</param>
		/// <param name="localPath">변환된 로컬 경로</param>
		/// <returns>변환 성공 여부</returns>
		private static bool TryGetLocalPathFromAndroidStorageUri(string? pathText, out string localPath)
		{
			localPath = string.Empty;
			if(string.IsNullOrWhiteSpace(pathText) == true)
				return false;

			string normalized = Uri.UnescapeDataString(pathText.Trim()).Replace('\\', '/');
			int marker = normalized.IndexOf(StringTable.eBj(), StringComparison.OrdinalIgnoreCase);
			if(marker < 0)
				return false;

			// Everything from the document marker to a query or fragment is dropped before the
			// prefix checks.
			string documentPath = normalized[(marker + StringTable.eBj().Length)..].Trim('/');
			int documentQueryMarker = documentPath.IndexOf(StringTable.eBK(), StringComparison.OrdinalIgnoreCase);
			if(documentQueryMarker >= 0)
				documentPath = documentPath[..documentQueryMarker];
			int documentQueryIndex = documentPath.IndexOfAny(new[] { '?', '#' });
			if(documentQueryIndex >= 0)
				documentPath = documentPath[..documentQueryIndex];

			if(documentPath.StartsWith(StringTable.eBk(), StringComparison.OrdinalIgnoreCase) == false)
				return false;

			string appRelativePath = documentPath[StringTable.eBk().Length..].Trim('/');
			// Only paths under the app's default folder name are accepted, either the name alone
			// or the name followed by a sub path.
			if(appRelativePath.Equals(StringTable.rO(), StringComparison.OrdinalIgnoreCase) == false
				&& appRelativePath.StartsWith(StringTable.ro(), StringComparison.OrdinalIgnoreCase) == false)
			{
				return false;
			}

			// Without an app data folder no conversion is possible, so false is returned.
			string? appDataDirectory = TryGetAndroidAppDataDirectory();
			if(string.IsNullOrWhiteSpace(appDataDirectory) == true)
				return false;

			// A bare folder name maps to the app data folder itself; otherwise the text after the
			// name and its separator is appended segment by segment.
			string remainingPath = appRelativePath.Length == StringTable.rO().Length
				? string.Empty
				: appRelativePath[(StringTable.rO().Length + 1)..];
			localPath = string.IsNullOrWhiteSpace(remainingPath) == true
				? appDataDirectory
				: Path.Combine([appDataDirectory, .. remainingPath.Split('/', StringSplitOptions.RemoveEmptyEntries)]);
			return true;
		}

		/// <summary>
		/// Android 저장 URI 또는 파일 경로인지 판단한다.
		/// </summary>
		/// <param name="pathText">판단할 경로 텍스트</param>
		/// <returns>URI 성격이면 true</returns>
		private static bool IsAndroidStorageUriPath(string pathText)
		{
			if(string.IsNullOrWhiteSpace(pathText) == true)
				return false;

			string normalized = Uri.UnescapeDataString(pathText).Replace('\\', '/');
			return normalized.Contains(StringTable.eBj(), StringComparison.OrdinalIgnoreCase) == true
				|| normalized.StartsWith(StringTable.eBL(), StringComparison.OrdinalIgnoreCase) == true;
		}

		/// <summary>
		/// 상대 경로가 Android 기본 루트로 해석되는 경우를 보정한다.
		/// </summary>
		/// <param name="pathText">판단할 경로 텍스트</param>
		/// <param name="localPath">보정된 로컬 경로</param>
		/// <returns>보정되었는지 여부</returns>
		private static bool TryGetLocalPathFromDefaultRelativePath(string pathText, out string localPath)
		{
			localPath = string.Empty;
			string normalized = pathText.Replace('\\', '/').Trim('/');
			if(normalized.Equals(StringTable.rO(), StringComparison.OrdinalIgnoreCase) == false
				&& normalized.StartsWith(StringTable.ro(), StringComparison.OrdinalIgnoreCase) == false)
			{
				return false;
			}

			string? appDataDirectory = TryGetAndroidAppDataDirectory();
			if(string.IsNullOrWhiteSpace(appDataDirectory) == true)
				return false;

			string remainingPath = normalized.Length == StringTable.rO().Length
				? string.Empty
				: normalized[(StringTable.rO().Length + 1)..];
			localPath = string.IsNullOrWhiteSpace(remainingPath) == true
				? appDataDirectory
				: Path.Combine([appDataDirectory, .. remainingPath.Split('/', StringSplitOptions.RemoveEmptyEntries)]);
			return true;
		}

		/// <summary>
		/// 화살표 경로 표현을 파일 API 로컬 경로로 변환한다.
		/// </summary>
		/// <param name="pathText">판단할 경로 텍스트</param>
		/// <param name="localPath">변환된 로컬 경로</param>
		/// <returns>변환 성공 여부</returns>
		private static bool TryGetLocalPathFromArrowPath(string pathText, out string localPath)
		{
			localPath = string.Empty;
			string normalized = pathText.Replace('\\', '/');
			int marker = normalized.IndexOf(StringTable.eBl(), StringComparison.OrdinalIgnoreCase);
			if(marker < 0)
				return false;

			string? appDataDirectory = TryGetAndroidAppDataDirectory();
			if(string.IsNullOrWhiteSpace(appDataDirectory) == true)
				return false;

			string remainingPath = normalized[(marker + StringTable.eBl().Length)..].Trim('/');
			localPath = string.IsNullOrWhiteSpace(remainingPath) == true
				? appDataDirectory
				: Path.Combine([appDataDirectory, .. remainingPath.Split('/', StringSplitOptions.RemoveEmptyEntries)]);

			return true;
		}

		/// <summary>
		/// 프로젝트 루트 경로에 쓰기가 가능한지 확인한다.
		/// </summary>
		/// <param name="projectRootPath">프로젝트 루트 경로</param>
		/// <returns>쓰기 가능 여부</returns>
		private static bool IsProjectRootWriteable(string projectRootPath)
		{
			if(string.IsNullOrWhiteSpace(projectRootPath) == true)
				return false;

			try
			{
				Directory.CreateDirectory(projectRootPath);
				// Creating, writing, reading back and deleting a file proves the folder is really
				// usable, not just that it exists.
				string checkFilePath = Path.Combine(projectRootPath, StringTable.eBM());
				File.WriteAllText(checkFilePath, StringTable.aqd());
				_ = File.ReadAllText(checkFilePath);
				File.Delete(checkFilePath);
				return true;
			}
			catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is SecurityException)
			{
				return false;
			}
		}

		/// <summary>
		/// 두 경로가 동일한지 확인한다.
		/// </summary>
		/// <param name="pathA">경로 A</param>
		/// <param name="pathB">경로 B</param>
		/// <returns>동일하면 true</returns>
		private static bool IsSamePath(string? pathA, string? pathB)
		{
			if(string.IsNullOrWhiteSpace(pathA) == true || string.IsNullOrWhiteSpace(pathB) == true)
				return false;

			try
			{
				return Path.GetFullPath(pathA).Equals(Path.GetFullPath(pathB), StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				// Falls back to a plain case-insensitive text comparison when either path cannot
				// be resolved.
				return string.Equals(pathA, pathB, StringComparison.OrdinalIgnoreCase);
			}
		}

		/// <summary>
		/// 기존 경로의 상위 폴더 중 기본 루트 폴더명을 가진 폴더를 찾는다.
		/// </summary>
		/// <param name="path">경로</param>
		/// <param name="projectRootParentPath">찾은 폴더 경로</param>
		/// <returns>찾았으면 true</returns>
		private static bool TryGetDefaultProjectRootBaseFromRelatedPath(string? path, out string projectRootParentPath)
		{
			projectRootParentPath = string.Empty;
			if(string.IsNullOrWhiteSpace(path) == true)
				return false;

			try
			{
				DirectoryInfo? current = new DirectoryInfo(Path.GetFullPath(path));
				while(current is not null)
				{
					if(string.Equals(current.Name, StringTable.rO(), StringComparison.OrdinalIgnoreCase) == true)
					{
						projectRootParentPath = current.FullName;
						return true;
					}

					current = current.Parent;
				}
			}
			catch
			{
				return false;
			}

			return false;
		}

		/// <summary>
		/// 경로에 남아 있는 이전 기본 폴더명을 현재 기본 폴더명으로 바꾼다.
		/// </summary>
		/// <param name="projectRootPath">프로젝트 루트 경로</param>
		/// <returns>정규화된 프로젝트 루트 경로</returns>
		private static string NormalizeProjectRootPath(string? projectRootPath)
		{
			if(string.IsNullOrWhiteSpace(projectRootPath) == true)
				return string.Empty;

			// Every occurrence of the old folder name anywhere in the path is replaced,
			// case-insensitively, not just the last segment.
			return projectRootPath.Replace(WrongDefaultProjectRootDirectoryName, StringTable.Zu(), StringComparison.OrdinalIgnoreCase);
		}
	}
}
