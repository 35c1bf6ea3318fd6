namespace Subdivision;

/// <summary>
/// TECHNICAL DESCRIPTION REQUEST.
/// </summary>
/// <param name="CommandName">COMMAND NAME.</param>
/// <param name="StorageKey">STORAGE KEY.</param>
/// <param name="ApprovedSurveyPlanNo">APPROVED SURVEY PLAN NUMBER.</param>
/// <param name="ApprovedDateText">APPROVED DATE TEXT.</param>
/// <param name="GeodeticEngineerName">GEODETIC ENGINEER NAME.</param>
/// <param name="PrcRegistrationNumber">PRC REGISTRATION NUMBER.</param>
/// <param name="PrcRegistrationDate">PRC REGISTRATION DATE.</param>
/// <param name="ApprovingSignatory">APPROVING SIGNATORY.</param>
/// <param name="OfficialDesignation">OFFICIAL DESIGNATION.</param>
/// <param name="Procedure">PROCEDURE.</param>
/// <param name="ProcessingMode">PROCESSING MODE.</param>
/// <param name="SelectedBlock">SELECTED BLOCK.</param>
public sealed record class TechDescRequest(
	string CommandName,
	string StorageKey,
	string ApprovedSurveyPlanNo,
	string ApprovedDateText,
	string GeodeticEngineerName,
	string PrcRegistrationNumber,
	string PrcRegistrationDate,
	string ApprovingSignatory,
	string OfficialDesignation,
	string Procedure,
	string ProcessingMode,
	string SelectedBlock);
