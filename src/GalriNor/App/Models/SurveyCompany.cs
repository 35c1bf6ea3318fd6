/*
 * Data for a survey company simulation. A mutable state object tracks money, reputation, needs,
 * grid position and the current descriptive setting. Immutable types describe equipment, eras,
 * projects and structures. Eras report whether a year falls in their span. Projects and structures
 * format themselves into one-line summaries, showing amounts as a yen sign followed by two
 * decimals. The employee and equipment lists are observable and have no setters, so callers change
 * their contents instead of replacing them.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GalriNor.App.Models;

public sealed class SurveyCompanyState
{
    /// <summary>
    /// Starts with a single employee entry, and the same collection instance is kept for the life
    /// of the state.
    /// </summary>
    private readonly ObservableCollection<string> _employees =
    [
        "老王，工龄较长，手绘整洁"
    ];
    private readonly ObservableCollection<SurveyEquipment> _equipment = [];

    public string CompanyName { get; set; } = "朗图测绘有限公司";

    public string FounderName { get; set; } = "创始人";

    public int Year { get; set; } = 1946;

    public string Province { get; set; } = "已完成开荒的省份";

    public decimal Money { get; set; } = 500;

    public int Reputation { get; set; }

    public int ClientsCompleted { get; set; }

    public int Energy { get; set; } = 100;

    public int Hunger { get; set; } = 100;

    public int Happiness { get; set; } = 70;

    public int PlayerX { get; set; } = 1;

    public int PlayerY { get; set; } = 1;

    public string CurrentEra { get; set; } = "解放初期";
    public string CurrentHome { get; set; } = "宿舍";
    public string CurrentOffice { get; set; } = "帐房";
    public string CurrentTownLevel { get; set; } = "小镇";
    public string CurrentRoadType { get; set; } = "乡村土路";
    public string CurrentVehicle { get; set; } = "两条腿";

    public ObservableCollection<string> Employees => _employees;

    public ObservableCollection<SurveyEquipment> Equipment => _equipment;
}

public sealed class SurveyEquipment
{
    public SurveyEquipment(string name, string description)
    {
        Name = name;
        Description = description;
    }

    public string Name { get; }

    public string Description { get; }
}

public sealed class SurveyEra
{
    public SurveyEra(int startYear, int? endYear, string name, string description)
    {
        StartYear = startYear;
        EndYear = endYear;
        Name = name;
        Description = description;
    }

    public int StartYear { get; }

    public int? EndYear { get; }

    public string Name { get; }

    public string Description { get; }

    /// <summary>
    /// The start year is inclusive, and so is the end year when one is given. A null end leaves the
    /// era open. An era spanning 10 to 20 covers both 10 and 20 but not 21, while one with no end
    /// covers every year from its start onward.
    /// </summary>
    public bool CoversYear(int year)
    {
        return year >= StartYear && (EndYear is null || year <= EndYear.Value);
    }
}

public sealed class SurveyProject
{
    public SurveyProject(string name, decimal income, int durationDays, int reputationGain)
    {
        Name = name;
        Income = income;
        DurationDays = durationDays;
        ReputationGain = reputationGain;
    }

    public string Name { get; }

    public decimal Income { get; }

    public int DurationDays { get; }

    public int ReputationGain { get; }

    /// <summary>
    /// For example, a project named "A" with income 1200, 30 days and 5 reputation gives
    /// "A：¥1200.00；30 天，5 声望".
    /// </summary>
    public string Summary => $"{Name}：{FormatIncome(Income)}；{DurationDays} 天，{ReputationGain} 声望";

    public override string ToString()
    {
        return Summary;
    }

    /// <summary>
    /// The 0.00 format always shows two decimals: 3 becomes "¥3.00" and 12.5 becomes "¥12.50". The
    /// decimal separator comes from the current culture.
    /// </summary>
    internal static string FormatIncome(decimal value)
    {
        return $"¥{value:0.00}";
    }
}

public sealed class SurveyStructure
{
    public SurveyStructure(
        string name,
        SurveyStructureKind kind,
        decimal cost,
        int? requiredYear = null,
        int? requiredReputation = null)
    {
        Name = name;
        Kind = kind;
        Cost = cost;
        RequiredYear = requiredYear;
        RequiredReputation = requiredReputation;
    }

    public string Name { get; }

    public SurveyStructureKind Kind { get; }

    public decimal Cost { get; }

    public int? RequiredYear { get; }

    public int? RequiredReputation { get; }

    /// <summary>
    /// Lists only the conditions that apply: the cost when above zero, then the year, then the
    /// reputation, joined by full-width semicolons. With none of them, it returns the
    /// no-requirements text. For example, cost 300 with reputation 20 and no year gives "¥300.00；20
    /// 声望".
    /// </summary>
    public string RequirementsText
    {
        get
        {
            var items = new List<string>();
            if (Cost > 0)
            {
                items.Add(SurveyProject.FormatIncome(Cost));
            }

            if (RequiredYear is int year)
            {
                items.Add($"年份 {year}");
            }

            if (RequiredReputation is int reputation)
            {
                items.Add($"{reputation} 声望");
            }

            return items.Count == 0 ? "无要求" : string.Join("；", items);
        }
    }

    /// <summary>
    /// Built from RequirementsText on every read, so it always reflects the current values.
    /// </summary>
    public string Summary => Name + "：" + RequirementsText;

    public override string ToString()
    {
        return Summary;
    }
}
