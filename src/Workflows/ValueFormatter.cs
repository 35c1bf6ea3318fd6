using Localization;
using GalriNor.App.CAD.Models;
using System.Globalization;

namespace Workflows
{
	/// <summary>
	/// 속성 값을 표시용 문자열로 변환한다.
	/// </summary>
	public static class ValueFormatter
	{
		/// <summary>
		/// 여러 값이 섞여 있을 때 표시하는 문자열
		/// </summary>
		public const string VariesLabel = "*Varies*";

		/// <summary>
		/// float 값을 표시용 문자열로 변환한다.
		/// </summary>
		/// <param name="value">값</param>
		/// <returns>표시 문자열</returns>
		public static string FormatFloat(float value)
		{
			// Widened to double so float and double values share one format.
			return FormatDouble(value);
		}

		/// <summary>
		/// double 값을 고정 문화권 기준 표시용 문자열로 변환한다.
		/// </summary>
		/// <param name="value">값</param>
		/// <returns>표시 문자열</returns>
		public static string FormatDouble(double value)
		{
			// The invariant culture keeps the decimal separator the same whatever the device
			// locale is.
			return value.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// bool 값을 표시용 문자열로 변환한다.
		/// </summary>
		/// <param name="value">값</param>
		/// <returns>표시 문자열</returns>
		public static string FormatBoolean(bool value)
		{
			if(value == false)
				return StringTable.bST();

			return StringTable.cGL();
		}

		/// <summary>
		/// 선 두께 값을 표시용 문자열로 변환한다.
		/// </summary>
		/// <param name="value">선 두께</param>
		/// <returns>표시 문자열</returns>
		public static string FormatLineWeight(float value)
		{
			// Line weights go through the CAD line weight display rule rather than plain number
			// formatting.
			return CadLineWeight.ToDisplayString(value);
		}
	}
}
