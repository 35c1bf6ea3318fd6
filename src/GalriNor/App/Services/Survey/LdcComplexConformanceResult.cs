/*
 * Holds the outcome of the LDC composite-document regression check as an immutable record, with
 * optional output path, counts and message lists defaulting to null or zero.
 */
using System.Collections.Generic;
using Boundary;

namespace GalriNor.App.Services.Survey;

/// <summary>LDC I:II:III の異種複合文書が complex として扱われ、
/// 分割され、必要な帳票へ差し込まれたことを確認する回帰用結果。</summary>
/// <param name="Success">異種複合として検出され、3文書が保護帳簿へ差し込まれ、LDC成果物が置換されたか。</param>
/// <param name="Message">結果説明。</param>
public sealed record LdcComplexConformanceResult(bool Success,string Message,string? OutputPath=null,int DocumentCount=0,int MotherLotSheetCount=0,int ResultantLotSheetCount=0,IReadOnlyList<ValidationIssue>? ValidationMessages=null,IReadOnlyList<string>? DiagnosticMessages=null)
{
		/// <summary>
		/// Always builds a result with Success false and all three counts at zero, passing only the
		/// message, output path and both message lists through.
		/// </summary>
		public static LdcComplexConformanceResult Create(
				string message,
				string? outputPath = null,
				IReadOnlyList<ValidationIssue>? validationMessages = null,
				IReadOnlyList<string>? diagnosticMessages = null)
				=> new(
						false,
						message,
						outputPath,
						0,
						0,
						0,
						validationMessages,
						diagnosticMessages);
}
