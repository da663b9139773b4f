using System.Collections.Generic;
using System.Linq;

namespace AskaConfigForge.Core;

// The first translated category name among a section's rows stands in as its title,
// falling back to the section's own name.
public sealed class PageSection
{
	internal PageSection(string name, IReadOnlyList<SettingRow> rows, string fileHeader)
	{
		Name = name;
		Rows = rows;
		FileHeader = fileHeader;
		Title = rows.Select(row => row.CategoryTranslation).FirstOrDefault(title => title != null) ?? name;
	}

	internal PageSection(PageSection source, IReadOnlyList<SettingRow> rows, string fileHeader = null)
	{
		Name = source.Name;
		Title = source.Title;
		Rows = rows;
		FileHeader = fileHeader;
	}

	public string Name { get; }

	// The file name a mod split across several files shows above the first section
	// from that file; null on every other section.
	public string FileHeader { get; }
	public string Title { get; }
	public IReadOnlyList<SettingRow> Rows { get; }
}
