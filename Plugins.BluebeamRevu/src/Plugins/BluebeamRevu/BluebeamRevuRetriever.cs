using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using ManicTime.Client.Tracker;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System.Collections.ObjectModel;

namespace Plugins.BluebeamRevu
{
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Enabled)]
	public class BluebeamRevuRetriever : DocumentRetreiverBase
	{
#pragma warning disable S1450
		private readonly Dictionary<int, DateTime> _recentDocumentModificationTimeDictionary = [];

		private readonly Dictionary<int, IReadOnlyDictionary<string, DocumentRecord>> _recentDocumentItemDictionary = [];
#pragma warning restore S1450

		protected override bool CheckForProcess(
			ApplicationInfo application)
		{
			var processName = application.ProcessName;
			return
				processName is not null &&
				processName.IsAnyOfIgnoringCase(
					"Revu.exe",
					"Bluebeam Revu x64.exe"
				);
		}

		protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
		{
			if (application.ProductMajorPart is null)
			{
				return null;
			}

			try
			{
				var documentName = GetDocumentPathFromTitle(application.WindowTitle);
				if (documentName is null)
				{
					return null;
				}

				ReadRecentDocuments(application.ProductMajorPart.Value);

				var recentDocument = _recentDocumentItemDictionary
					.GetValueOrDefault(application.ProductMajorPart.Value)
					?.GetValueOrDefault(documentName.TrimEnd('.'));

				if (recentDocument is null)
				{
					ApplicationLog.WriteInfo($"Recent Document '{documentName}' NOT FOUND.");
					return null;
				}

				return ToDocumentInfo(recentDocument);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				return null;
			}
		}

		private string? GetDocumentPathFromTitle(string windowTitle)
		{
			if (string.IsNullOrEmpty(windowTitle)) { return null; }

			const string regex = " - (.*)";
			return MatchGroup($"^(.*) - (Markups Modified|Changemark Saved)", windowTitle)
				   ?? MatchGroup(regex, windowTitle);
		}

		private void ReadRecentDocuments(int majorPart)
		{
			var recentDocumentListFile = new FileInfo(GetRecentDocumentListFilePath(majorPart));
			if (!recentDocumentListFile.Exists)
			{
				if (!_recentDocumentItemDictionary.ContainsKey(majorPart))
				{
					ApplicationLog.WriteError(
							$"Bluebeam RecentDocumentList NOT FOUND. " +
							$"Retrieving capability limited. ({recentDocumentListFile.FullName})"
						);

					// do not re-try every cycle
					_recentDocumentItemDictionary.Add(
						majorPart,
						ReadOnlyDictionary<string, DocumentRecord>.Empty
					);
				}

				return;
			}

			if (_recentDocumentItemDictionary.GetValueOrDefault(majorPart) is null ||
				recentDocumentListFile.LastWriteTimeUtc != _recentDocumentModificationTimeDictionary.GetValueOrDefault(majorPart))
			{
				_recentDocumentItemDictionary[majorPart] = ReadList(recentDocumentListFile)
					.Select(item => new { Key = Path.GetFileNameWithoutExtension(item.FileName), Value = item })
					.GroupBy(x => x.Key!)
					.Select(g => g.OrderByDescending(x => x.Value.LastWriteTime).First())
					.ToDictionary(x => x.Key!, x => x.Value);

				_recentDocumentModificationTimeDictionary[majorPart] = recentDocumentListFile.LastWriteTimeUtc;
			}
		}

		private DocumentRecord[] ReadList(FileInfo recentDocumentListFile)
		{
			try
			{
				using var file = recentDocumentListFile.OpenRead();
				using var reader = new BinaryReader(file, Encoding.UTF8);
				return DocumentReader.ReadDocuments(reader);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(
					$"Failed to read '{recentDocumentListFile.FullName}'",
					ex
				);
				return [];
			}
		}

		private DocumentInfo ToDocumentInfo(DocumentRecord documentItem)
		{
			return new DocumentInfo
			{
				DocumentGroupName = documentItem.FileName,
				DocumentName = Path.Combine(
					documentItem.DirectoryPath,
					documentItem.FileName
				),
				DocumentType = "Blubeam Revu Document"
			};
		}

		private string GetRecentDocumentListFilePath(int majorPart)
		{
			var appDataFolder = Environment.GetFolderPath(
				Environment.SpecialFolder.ApplicationData);

			return Path.Combine(
				Path.Combine(appDataFolder, $"Bluebeam Software\\Revu\\{majorPart}"),
				"RecentDocumentList.dat"
			);
		}

		private static string? MatchGroup(string regex, string input)
		{
			Match m;
			try
			{
				m = Regex.Match(input, regex);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				return null;
			}
			if (!m.Success && m.Groups.Count < 2)
			{
				return null;
			}

			return m.Groups
				.Cast<Group>()
				.Skip(1)
				.Select(x => x.ToString().Trim())
				.FirstOrDefault();
		}
	}
}
