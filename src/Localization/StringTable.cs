/*
 * Returns strings by index from the shared static array Cache, with one public accessor per index.
 * Each accessor reads its own slot and returns it if it is not null. If the slot is null, it calls
 * LoadString with the same index and two more numbers, and returns whatever that call produces.
 * Those two numbers chain: each call's second argument equals the previous call's second argument
 * plus its third. The accessors therefore cover one unbroken run of positions from 334222 to
 * 340640. Cache must be assigned, with at least 16923 slots, before any accessor is first called.
 */
using System.Runtime.InteropServices;

namespace Localization;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal partial class StringTable
{
	/// <summary>
	/// Each accessor indexes this array directly by its own number, so its length must exceed
	/// 16922. If the array is null, the first access throws NullReferenceException; if it is
	/// shorter, it throws IndexOutOfRangeException. The field is internal and not readonly, so code
	/// in the assembly can replace the array or clear entries, and accessors see the change on
	/// their next read. A slot holding an empty string counts as filled, because ?? only tests for
	/// null.
	/// </summary>
	internal static string[] Cache;

	/// <summary>
	/// Opens the run: slot 16595 with arguments 334222 and 8. The following accessor therefore
	/// starts at 334222 + 8 = 334230.
	/// </summary>
	public static string GetString16595()
	{
		// A non-null slot short-circuits the ??, so LoadString is not called at all. Only a null
		// slot reaches LoadString, and this method returns that result without writing it into
		// Cache itself.
		return Cache[16595] ?? LoadString(16595, 334222, 8);
	}

	public static string GetString16596()
	{
		// 334230 + 4 = 334234, which is the next accessor's second argument. Changing any count
		// here would leave every later start out of step unless all of them shift by the same
		// amount.
		return Cache[16596] ?? LoadString(16596, 334230, 4);
	}

	public static string GetString16597()
	{
		// Count 131 is the largest in the opening stretch. The next start is 334234 + 131 =
		// 334365, and the following accessor uses exactly that value.
		return Cache[16597] ?? LoadString(16597, 334234, 131);
	}

	public static string GetString16598()
	{
		// The method number, the slot read and the first LoadString argument are the same value,
		// 16598 here. If only one were edited, the slot tested and the index passed to LoadString
		// would no longer match.
		return Cache[16598] ?? LoadString(16598, 334365, 23);
	}

	public static string GetString16599()
	{
		return Cache[16599] ?? LoadString(16599, 334388, 18);
	}

	public static string GetString16600()
	{
		// Neither the slot test nor the LoadString call takes a lock. Two threads that both read
		// null from slot 16600 each call LoadString(16600, 334406, 20), and each gets the result
		// of its own call.
		return Cache[16600] ?? LoadString(16600, 334406, 20);
	}

	public static string GetString16601()
	{
		return Cache[16601] ?? LoadString(16601, 334426, 23);
	}

	public static string GetString16602()
	{
		return Cache[16602] ?? LoadString(16602, 334449, 21);
	}

	public static string GetString16603()
	{
		return Cache[16603] ?? LoadString(16603, 334470, 29);
	}

	public static string GetString16604()
	{
		// Count 41 moves the start from 334499 to 334540, the second argument of accessor 16605.
		return Cache[16604] ?? LoadString(16604, 334499, 41);
	}

	public static string GetString16605()
	{
		return Cache[16605] ?? LoadString(16605, 334540, 22);
	}

	public static string GetString16606()
	{
		return Cache[16606] ?? LoadString(16606, 334562, 23);
	}

	public static string GetString16607()
	{
		// Count 33 gives the next start as 334585 + 33 = 334618. The chain stays continuous with
		// no gaps or overlaps between neighbours.
		return Cache[16607] ?? LoadString(16607, 334585, 33);
	}

	public static string GetString16608()
	{
		return Cache[16608] ?? LoadString(16608, 334618, 24);
	}

	public static string GetString16609()
	{
		return Cache[16609] ?? LoadString(16609, 334642, 26);
	}

	public static string GetString16610()
	{
		return Cache[16610] ?? LoadString(16610, 334668, 24);
	}

	public static string GetString16611()
	{
		return Cache[16611] ?? LoadString(16611, 334692, 18);
	}

	public static string GetString16612()
	{
		return Cache[16612] ?? LoadString(16612, 334710, 20);
	}

	public static string GetString16613()
	{
		// Count 45 sits between counts of 20 and 21. The next start is 334730 + 45 = 334775.
		return Cache[16613] ?? LoadString(16613, 334730, 45);
	}

	public static string GetString16614()
	{
		return Cache[16614] ?? LoadString(16614, 334775, 21);
	}

	public static string GetString16615()
	{
		return Cache[16615] ?? LoadString(16615, 334796, 39);
	}

	public static string GetString16616()
	{
		return Cache[16616] ?? LoadString(16616, 334835, 15);
	}

	public static string GetString16617()
	{
		return Cache[16617] ?? LoadString(16617, 334850, 11);
	}

	public static string GetString16618()
	{
		return Cache[16618] ?? LoadString(16618, 334861, 14);
	}

	public static string GetString16619()
	{
		// Count 62 carries the start from 334875 to 334937, which accessor 16620 picks up.
		return Cache[16619] ?? LoadString(16619, 334875, 62);
	}

	public static string GetString16620()
	{
		return Cache[16620] ?? LoadString(16620, 334937, 14);
	}

	public static string GetString16621()
	{
		return Cache[16621] ?? LoadString(16621, 334951, 20);
	}

	public static string GetString16622()
	{
		return Cache[16622] ?? LoadString(16622, 334971, 12);
	}

	public static string GetString16623()
	{
		return Cache[16623] ?? LoadString(16623, 334983, 15);
	}

	public static string GetString16624()
	{
		return Cache[16624] ?? LoadString(16624, 334998, 19);
	}

	public static string GetString16625()
	{
		return Cache[16625] ?? LoadString(16625, 335017, 17);
	}

	public static string GetString16626()
	{
		return Cache[16626] ?? LoadString(16626, 335034, 23);
	}

	public static string GetString16627()
	{
		// Count 20 moves the start from 335057 to 335077. Each neighbour's start can be checked
		// the same way: the previous start plus the previous count.
		return Cache[16627] ?? LoadString(16627, 335057, 20);
	}

	public static string GetString16628()
	{
		return Cache[16628] ?? LoadString(16628, 335077, 14);
	}

	public static string GetString16629()
	{
		return Cache[16629] ?? LoadString(16629, 335091, 22);
	}

	public static string GetString16630()
	{
		return Cache[16630] ?? LoadString(16630, 335113, 24);
	}

	public static string GetString16631()
	{
		return Cache[16631] ?? LoadString(16631, 335137, 22);
	}

	public static string GetString16632()
	{
		return Cache[16632] ?? LoadString(16632, 335159, 14);
	}

	public static string GetString16633()
	{
		return Cache[16633] ?? LoadString(16633, 335173, 12);
	}

	public static string GetString16634()
	{
		// Count 6, as also at 16646, 16650, 16654 and 16661. Short counts advance the start only
		// slightly, here from 335185 to 335191.
		return Cache[16634] ?? LoadString(16634, 335185, 6);
	}

	public static string GetString16635()
	{
		return Cache[16635] ?? LoadString(16635, 335191, 19);
	}

	public static string GetString16636()
	{
		return Cache[16636] ?? LoadString(16636, 335210, 24);
	}

	public static string GetString16637()
	{
		return Cache[16637] ?? LoadString(16637, 335234, 16);
	}

	public static string GetString16638()
	{
		return Cache[16638] ?? LoadString(16638, 335250, 21);
	}

	public static string GetString16639()
	{
		return Cache[16639] ?? LoadString(16639, 335271, 22);
	}

	public static string GetString16640()
	{
		return Cache[16640] ?? LoadString(16640, 335293, 21);
	}

	public static string GetString16641()
	{
		return Cache[16641] ?? LoadString(16641, 335314, 23);
	}

	public static string GetString16642()
	{
		return Cache[16642] ?? LoadString(16642, 335337, 17);
	}

	public static string GetString16643()
	{
		// Count 11 takes the start from 335354 to 335365. Accessor 16645 repeats the count 11 from
		// 335379.
		return Cache[16643] ?? LoadString(16643, 335354, 11);
	}

	public static string GetString16644()
	{
		return Cache[16644] ?? LoadString(16644, 335365, 14);
	}

	public static string GetString16645()
	{
		return Cache[16645] ?? LoadString(16645, 335379, 11);
	}

	public static string GetString16646()
	{
		return Cache[16646] ?? LoadString(16646, 335390, 6);
	}

	public static string GetString16647()
	{
		return Cache[16647] ?? LoadString(16647, 335396, 14);
	}

	public static string GetString16648()
	{
		return Cache[16648] ?? LoadString(16648, 335410, 11);
	}

	public static string GetString16649()
	{
		return Cache[16649] ?? LoadString(16649, 335421, 13);
	}

	public static string GetString16650()
	{
		return Cache[16650] ?? LoadString(16650, 335434, 6);
	}

	public static string GetString16651()
	{
		return Cache[16651] ?? LoadString(16651, 335440, 13);
	}

	public static string GetString16652()
	{
		return Cache[16652] ?? LoadString(16652, 335453, 16);
	}

	public static string GetString16653()
	{
		return Cache[16653] ?? LoadString(16653, 335469, 13);
	}

	public static string GetString16654()
	{
		return Cache[16654] ?? LoadString(16654, 335482, 6);
	}

	public static string GetString16655()
	{
		return Cache[16655] ?? LoadString(16655, 335488, 13);
	}

	public static string GetString16656()
	{
		return Cache[16656] ?? LoadString(16656, 335501, 14);
	}

	public static string GetString16657()
	{
		return Cache[16657] ?? LoadString(16657, 335515, 29);
	}

	public static string GetString16658()
	{
		// Count 54 steps from 335544 to 335598, the start of the next accessor.
		return Cache[16658] ?? LoadString(16658, 335544, 54);
	}

	public static string GetString16659()
	{
		return Cache[16659] ?? LoadString(16659, 335598, 22);
	}

	public static string GetString16660()
	{
		return Cache[16660] ?? LoadString(16660, 335620, 30);
	}

	public static string GetString16661()
	{
		return Cache[16661] ?? LoadString(16661, 335650, 6);
	}

	public static string GetString16662()
	{
		return Cache[16662] ?? LoadString(16662, 335656, 17);
	}

	public static string GetString16663()
	{
		return Cache[16663] ?? LoadString(16663, 335673, 20);
	}

	public static string GetString16664()
	{
		return Cache[16664] ?? LoadString(16664, 335693, 9);
	}

	public static string GetString16665()
	{
		// Accessors 16664 and 16665 both use count 9, giving starts 335693, then 335702, then
		// 335711.
		return Cache[16665] ?? LoadString(16665, 335702, 9);
	}

	public static string GetString16666()
	{
		return Cache[16666] ?? LoadString(16666, 335711, 16);
	}

	public static string GetString16667()
	{
		return Cache[16667] ?? LoadString(16667, 335727, 19);
	}

	public static string GetString16668()
	{
		return Cache[16668] ?? LoadString(16668, 335746, 19);
	}

	public static string GetString16669()
	{
		return Cache[16669] ?? LoadString(16669, 335765, 36);
	}

	public static string GetString16670()
	{
		return Cache[16670] ?? LoadString(16670, 335801, 19);
	}

	public static string GetString16671()
	{
		// Count 55: 335820 + 55 = 335875, which matches the start of accessor 16672.
		return Cache[16671] ?? LoadString(16671, 335820, 55);
	}

	public static string GetString16672()
	{
		return Cache[16672] ?? LoadString(16672, 335875, 41);
	}

	public static string GetString16673()
	{
		return Cache[16673] ?? LoadString(16673, 335916, 4);
	}

	public static string GetString16674()
	{
		return Cache[16674] ?? LoadString(16674, 335920, 31);
	}

	public static string GetString16675()
	{
		return Cache[16675] ?? LoadString(16675, 335951, 27);
	}

	public static string GetString16676()
	{
		return Cache[16676] ?? LoadString(16676, 335978, 34);
	}

	public static string GetString16677()
	{
		return Cache[16677] ?? LoadString(16677, 336012, 6);
	}

	public static string GetString16678()
	{
		return Cache[16678] ?? LoadString(16678, 336018, 18);
	}

	public static string GetString16679()
	{
		// Count 69 is the largest between 16598 and 16803. The next start is 336036 + 69 = 336105.
		return Cache[16679] ?? LoadString(16679, 336036, 69);
	}

	public static string GetString16680()
	{
		return Cache[16680] ?? LoadString(16680, 336105, 22);
	}

	public static string GetString16681()
	{
		// Count 2 is the smallest value used in this table. 336127 + 2 = 336129.
		return Cache[16681] ?? LoadString(16681, 336127, 2);
	}

	public static string GetString16682()
	{
		return Cache[16682] ?? LoadString(16682, 336129, 24);
	}

	public static string GetString16683()
	{
		return Cache[16683] ?? LoadString(16683, 336153, 23);
	}

	public static string GetString16684()
	{
		return Cache[16684] ?? LoadString(16684, 336176, 25);
	}

	public static string GetString16685()
	{
		return Cache[16685] ?? LoadString(16685, 336201, 35);
	}

	public static string GetString16686()
	{
		// Count 5 moves the start from 336236 to 336241. Several nearby accessors use counts under
		// 12, so their starts advance in small steps.
		return Cache[16686] ?? LoadString(16686, 336236, 5);
	}

	public static string GetString16687()
	{
		return Cache[16687] ?? LoadString(16687, 336241, 11);
	}

	public static string GetString16688()
	{
		return Cache[16688] ?? LoadString(16688, 336252, 10);
	}

	public static string GetString16689()
	{
		return Cache[16689] ?? LoadString(16689, 336262, 4);
	}

	public static string GetString16690()
	{
		return Cache[16690] ?? LoadString(16690, 336266, 10);
	}

	public static string GetString16691()
	{
		return Cache[16691] ?? LoadString(16691, 336276, 5);
	}

	public static string GetString16692()
	{
		return Cache[16692] ?? LoadString(16692, 336281, 6);
	}

	public static string GetString16693()
	{
		return Cache[16693] ?? LoadString(16693, 336287, 8);
	}

	public static string GetString16694()
	{
		return Cache[16694] ?? LoadString(16694, 336295, 6);
	}

	public static string GetString16695()
	{
		return Cache[16695] ?? LoadString(16695, 336301, 10);
	}

	public static string GetString16696()
	{
		return Cache[16696] ?? LoadString(16696, 336311, 3);
	}

	public static string GetString16697()
	{
		return Cache[16697] ?? LoadString(16697, 336314, 10);
	}

	public static string GetString16698()
	{
		return Cache[16698] ?? LoadString(16698, 336324, 24);
	}

	public static string GetString16699()
	{
		return Cache[16699] ?? LoadString(16699, 336348, 32);
	}

	public static string GetString16700()
	{
		// Accessor 16700 starts at 336380. That is 2158 above the opening 334222, reached after
		// 105 accessors.
		return Cache[16700] ?? LoadString(16700, 336380, 14);
	}

	public static string GetString16701()
	{
		return Cache[16701] ?? LoadString(16701, 336394, 16);
	}

	public static string GetString16702()
	{
		// Accessors 16701 and 16702 both use count 16. Their starts are 336394 and 336410, and the
		// next is 336426.
		return Cache[16702] ?? LoadString(16702, 336410, 16);
	}

	public static string GetString16703()
	{
		return Cache[16703] ?? LoadString(16703, 336426, 5);
	}

	public static string GetString16704()
	{
		return Cache[16704] ?? LoadString(16704, 336431, 5);
	}

	public static string GetString16705()
	{
		return Cache[16705] ?? LoadString(16705, 336436, 4);
	}

	public static string GetString16706()
	{
		return Cache[16706] ?? LoadString(16706, 336440, 10);
	}

	public static string GetString16707()
	{
		return Cache[16707] ?? LoadString(16707, 336450, 11);
	}

	public static string GetString16708()
	{
		return Cache[16708] ?? LoadString(16708, 336461, 13);
	}

	public static string GetString16709()
	{
		return Cache[16709] ?? LoadString(16709, 336474, 8);
	}

	public static string GetString16710()
	{
		return Cache[16710] ?? LoadString(16710, 336482, 4);
	}

	public static string GetString16711()
	{
		return Cache[16711] ?? LoadString(16711, 336486, 8);
	}

	public static string GetString16712()
	{
		return Cache[16712] ?? LoadString(16712, 336494, 4);
	}

	public static string GetString16713()
	{
		return Cache[16713] ?? LoadString(16713, 336498, 10);
	}

	public static string GetString16714()
	{
		return Cache[16714] ?? LoadString(16714, 336508, 4);
	}

	public static string GetString16715()
	{
		return Cache[16715] ?? LoadString(16715, 336512, 8);
	}

	public static string GetString16716()
	{
		// Accessors 16716 and 16717 have consecutive counts of 2, giving starts 336520 and 336522,
		// then 336524 for 16718.
		return Cache[16716] ?? LoadString(16716, 336520, 2);
	}

	public static string GetString16717()
	{
		return Cache[16717] ?? LoadString(16717, 336522, 2);
	}

	public static string GetString16718()
	{
		return Cache[16718] ?? LoadString(16718, 336524, 9);
	}

	public static string GetString16719()
	{
		return Cache[16719] ?? LoadString(16719, 336533, 25);
	}

	public static string GetString16720()
	{
		return Cache[16720] ?? LoadString(16720, 336558, 3);
	}

	public static string GetString16721()
	{
		return Cache[16721] ?? LoadString(16721, 336561, 12);
	}

	public static string GetString16722()
	{
		return Cache[16722] ?? LoadString(16722, 336573, 13);
	}

	public static string GetString16723()
	{
		return Cache[16723] ?? LoadString(16723, 336586, 5);
	}

	public static string GetString16724()
	{
		// Count 8 moves the start from 336591 to 336599.
		return Cache[16724] ?? LoadString(16724, 336591, 8);
	}

	public static string GetString16725()
	{
		return Cache[16725] ?? LoadString(16725, 336599, 10);
	}

	public static string GetString16726()
	{
		return Cache[16726] ?? LoadString(16726, 336609, 7);
	}

	public static string GetString16727()
	{
		return Cache[16727] ?? LoadString(16727, 336616, 2);
	}

	public static string GetString16728()
	{
		return Cache[16728] ?? LoadString(16728, 336618, 18);
	}

	public static string GetString16729()
	{
		return Cache[16729] ?? LoadString(16729, 336636, 19);
	}

	public static string GetString16730()
	{
		return Cache[16730] ?? LoadString(16730, 336655, 13);
	}

	public static string GetString16731()
	{
		return Cache[16731] ?? LoadString(16731, 336668, 12);
	}

	public static string GetString16732()
	{
		return Cache[16732] ?? LoadString(16732, 336680, 13);
	}

	public static string GetString16733()
	{
		return Cache[16733] ?? LoadString(16733, 336693, 14);
	}

	public static string GetString16734()
	{
		return Cache[16734] ?? LoadString(16734, 336707, 7);
	}

	public static string GetString16735()
	{
		// Count 3 takes the start from 336714 to 336717.
		return Cache[16735] ?? LoadString(16735, 336714, 3);
	}

	public static string GetString16736()
	{
		return Cache[16736] ?? LoadString(16736, 336717, 6);
	}

	public static string GetString16737()
	{
		return Cache[16737] ?? LoadString(16737, 336723, 20);
	}

	public static string GetString16738()
	{
		return Cache[16738] ?? LoadString(16738, 336743, 2);
	}

	public static string GetString16739()
	{
		return Cache[16739] ?? LoadString(16739, 336745, 2);
	}

	public static string GetString16740()
	{
		return Cache[16740] ?? LoadString(16740, 336747, 3);
	}

	public static string GetString16741()
	{
		// A run of five count-2 accessors, 16741 through 16745, starts at 336750 and steps by 2 up
		// to 336758. Accessor 16746 then starts at 336760.
		return Cache[16741] ?? LoadString(16741, 336750, 2);
	}

	public static string GetString16742()
	{
		return Cache[16742] ?? LoadString(16742, 336752, 2);
	}

	public static string GetString16743()
	{
		return Cache[16743] ?? LoadString(16743, 336754, 2);
	}

	public static string GetString16744()
	{
		return Cache[16744] ?? LoadString(16744, 336756, 2);
	}

	public static string GetString16745()
	{
		return Cache[16745] ?? LoadString(16745, 336758, 2);
	}

	public static string GetString16746()
	{
		// Count 16 follows that run of 2s: 336760 + 16 = 336776.
		return Cache[16746] ?? LoadString(16746, 336760, 16);
	}

	public static string GetString16747()
	{
		return Cache[16747] ?? LoadString(16747, 336776, 2);
	}

	public static string GetString16748()
	{
		return Cache[16748] ?? LoadString(16748, 336778, 4);
	}

	public static string GetString16749()
	{
		return Cache[16749] ?? LoadString(16749, 336782, 2);
	}

	public static string GetString16750()
	{
		return Cache[16750] ?? LoadString(16750, 336784, 3);
	}

	public static string GetString16751()
	{
		return Cache[16751] ?? LoadString(16751, 336787, 2);
	}

	public static string GetString16752()
	{
		return Cache[16752] ?? LoadString(16752, 336789, 3);
	}

	public static string GetString16753()
	{
		return Cache[16753] ?? LoadString(16753, 336792, 3);
	}

	public static string GetString16754()
	{
		return Cache[16754] ?? LoadString(16754, 336795, 2);
	}

	public static string GetString16755()
	{
		return Cache[16755] ?? LoadString(16755, 336797, 2);
	}

	public static string GetString16756()
	{
		return Cache[16756] ?? LoadString(16756, 336799, 11);
	}

	public static string GetString16757()
	{
		return Cache[16757] ?? LoadString(16757, 336810, 4);
	}

	public static string GetString16758()
	{
		return Cache[16758] ?? LoadString(16758, 336814, 11);
	}

	public static string GetString16759()
	{
		return Cache[16759] ?? LoadString(16759, 336825, 2);
	}

	public static string GetString16760()
	{
		return Cache[16760] ?? LoadString(16760, 336827, 12);
	}

	public static string GetString16761()
	{
		return Cache[16761] ?? LoadString(16761, 336839, 13);
	}

	public static string GetString16762()
	{
		// Count 14 moves the start from 336852 to 336866. Counts here rise one per accessor, from
		// 12 at 16760 to 15 at 16763.
		return Cache[16762] ?? LoadString(16762, 336852, 14);
	}

	public static string GetString16763()
	{
		return Cache[16763] ?? LoadString(16763, 336866, 15);
	}

	public static string GetString16764()
	{
		return Cache[16764] ?? LoadString(16764, 336881, 20);
	}

	public static string GetString16765()
	{
		return Cache[16765] ?? LoadString(16765, 336901, 16);
	}

	public static string GetString16766()
	{
		return Cache[16766] ?? LoadString(16766, 336917, 14);
	}

	public static string GetString16767()
	{
		return Cache[16767] ?? LoadString(16767, 336931, 7);
	}

	public static string GetString16768()
	{
		return Cache[16768] ?? LoadString(16768, 336938, 22);
	}

	public static string GetString16769()
	{
		return Cache[16769] ?? LoadString(16769, 336960, 31);
	}

	public static string GetString16770()
	{
		return Cache[16770] ?? LoadString(16770, 336991, 10);
	}

	public static string GetString16771()
	{
		return Cache[16771] ?? LoadString(16771, 337001, 2);
	}

	public static string GetString16772()
	{
		// Count 4 takes the start from 337003 to 337007. The next accessor repeats the count 4.
		return Cache[16772] ?? LoadString(16772, 337003, 4);
	}

	public static string GetString16773()
	{
		return Cache[16773] ?? LoadString(16773, 337007, 4);
	}

	public static string GetString16774()
	{
		return Cache[16774] ?? LoadString(16774, 337011, 3);
	}

	public static string GetString16775()
	{
		return Cache[16775] ?? LoadString(16775, 337014, 15);
	}

	public static string GetString16776()
	{
		return Cache[16776] ?? LoadString(16776, 337029, 7);
	}

	public static string GetString16777()
	{
		return Cache[16777] ?? LoadString(16777, 337036, 3);
	}

	public static string GetString16778()
	{
		return Cache[16778] ?? LoadString(16778, 337039, 2);
	}

	public static string GetString16779()
	{
		return Cache[16779] ?? LoadString(16779, 337041, 3);
	}

	public static string GetString16780()
	{
		return Cache[16780] ?? LoadString(16780, 337044, 13);
	}

	public static string GetString16781()
	{
		return Cache[16781] ?? LoadString(16781, 337057, 14);
	}

	public static string GetString16782()
	{
		return Cache[16782] ?? LoadString(16782, 337071, 3);
	}

	public static string GetString16783()
	{
		return Cache[16783] ?? LoadString(16783, 337074, 2);
	}

	public static string GetString16784()
	{
		return Cache[16784] ?? LoadString(16784, 337076, 17);
	}

	public static string GetString16785()
	{
		return Cache[16785] ?? LoadString(16785, 337093, 12);
	}

	public static string GetString16786()
	{
		return Cache[16786] ?? LoadString(16786, 337105, 17);
	}

	public static string GetString16787()
	{
		return Cache[16787] ?? LoadString(16787, 337122, 2);
	}

	public static string GetString16788()
	{
		return Cache[16788] ?? LoadString(16788, 337124, 12);
	}

	public static string GetString16789()
	{
		return Cache[16789] ?? LoadString(16789, 337136, 9);
	}

	public static string GetString16790()
	{
		return Cache[16790] ?? LoadString(16790, 337145, 7);
	}

	public static string GetString16791()
	{
		return Cache[16791] ?? LoadString(16791, 337152, 8);
	}

	public static string GetString16792()
	{
		return Cache[16792] ?? LoadString(16792, 337160, 15);
	}

	public static string GetString16793()
	{
		// Accessors 16793 and 16794 both use count 10, giving starts 337175, then 337185, then
		// 337195.
		return Cache[16793] ?? LoadString(16793, 337175, 10);
	}

	public static string GetString16794()
	{
		return Cache[16794] ?? LoadString(16794, 337185, 10);
	}

	public static string GetString16795()
	{
		return Cache[16795] ?? LoadString(16795, 337195, 4);
	}

	public static string GetString16796()
	{
		return Cache[16796] ?? LoadString(16796, 337199, 8);
	}

	public static string GetString16797()
	{
		return Cache[16797] ?? LoadString(16797, 337207, 11);
	}

	public static string GetString16798()
	{
		return Cache[16798] ?? LoadString(16798, 337218, 12);
	}

	public static string GetString16799()
	{
		return Cache[16799] ?? LoadString(16799, 337230, 3);
	}

	public static string GetString16800()
	{
		// Accessor 16800 starts at 337233, which is 853 above the 336380 of accessor 16700, across
		// 100 accessors.
		return Cache[16800] ?? LoadString(16800, 337233, 2);
	}

	public static string GetString16801()
	{
		return Cache[16801] ?? LoadString(16801, 337235, 16);
	}

	public static string GetString16802()
	{
		return Cache[16802] ?? LoadString(16802, 337251, 3);
	}

	public static string GetString16803()
	{
		return Cache[16803] ?? LoadString(16803, 337254, 3);
	}

	public static string GetString16804()
	{
		// Count 272 jumps the start from 337257 to 337529. It is the first of nine counts above
		// 200 among accessors 16800 through 16899.
		return Cache[16804] ?? LoadString(16804, 337257, 272);
	}

	public static string GetString16805()
	{
		return Cache[16805] ?? LoadString(16805, 337529, 4);
	}

	public static string GetString16806()
	{
		return Cache[16806] ?? LoadString(16806, 337533, 24);
	}

	public static string GetString16807()
	{
		return Cache[16807] ?? LoadString(16807, 337557, 19);
	}

	public static string GetString16808()
	{
		// Count 251: 337576 + 251 = 337827.
		return Cache[16808] ?? LoadString(16808, 337576, 251);
	}

	public static string GetString16809()
	{
		return Cache[16809] ?? LoadString(16809, 337827, 2);
	}

	public static string GetString16810()
	{
		return Cache[16810] ?? LoadString(16810, 337829, 3);
	}

	public static string GetString16811()
	{
		return Cache[16811] ?? LoadString(16811, 337832, 15);
	}

	public static string GetString16812()
	{
		// Count 212: 337847 + 212 = 338059.
		return Cache[16812] ?? LoadString(16812, 337847, 212);
	}

	public static string GetString16813()
	{
		return Cache[16813] ?? LoadString(16813, 338059, 4);
	}

	public static string GetString16814()
	{
		return Cache[16814] ?? LoadString(16814, 338063, 17);
	}

	public static string GetString16815()
	{
		return Cache[16815] ?? LoadString(16815, 338080, 3);
	}

	public static string GetString16816()
	{
		// Count 4 moves the start from 338083 to 338087, between two much larger entries.
		return Cache[16816] ?? LoadString(16816, 338083, 4);
	}

	public static string GetString16817()
	{
		return Cache[16817] ?? LoadString(16817, 338087, 9);
	}

	public static string GetString16818()
	{
		// Count 250: 338096 + 250 = 338346.
		return Cache[16818] ?? LoadString(16818, 338096, 250);
	}

	public static string GetString16819()
	{
		return Cache[16819] ?? LoadString(16819, 338346, 4);
	}

	public static string GetString16820()
	{
		return Cache[16820] ?? LoadString(16820, 338350, 9);
	}

	public static string GetString16821()
	{
		return Cache[16821] ?? LoadString(16821, 338359, 4);
	}

	public static string GetString16822()
	{
		return Cache[16822] ?? LoadString(16822, 338363, 10);
	}

	public static string GetString16823()
	{
		return Cache[16823] ?? LoadString(16823, 338373, 8);
	}

	public static string GetString16824()
	{
		return Cache[16824] ?? LoadString(16824, 338381, 12);
	}

	public static string GetString16825()
	{
		return Cache[16825] ?? LoadString(16825, 338393, 13);
	}

	public static string GetString16826()
	{
		return Cache[16826] ?? LoadString(16826, 338406, 10);
	}

	public static string GetString16827()
	{
		return Cache[16827] ?? LoadString(16827, 338416, 7);
	}

	public static string GetString16828()
	{
		return Cache[16828] ?? LoadString(16828, 338423, 18);
	}

	public static string GetString16829()
	{
		return Cache[16829] ?? LoadString(16829, 338441, 6);
	}

	public static string GetString16830()
	{
		// Count 10 moves the start from 338447 to 338457. Accessor 16831 repeats the count.
		return Cache[16830] ?? LoadString(16830, 338447, 10);
	}

	public static string GetString16831()
	{
		return Cache[16831] ?? LoadString(16831, 338457, 10);
	}

	public static string GetString16832()
	{
		return Cache[16832] ?? LoadString(16832, 338467, 23);
	}

	public static string GetString16833()
	{
		return Cache[16833] ?? LoadString(16833, 338490, 23);
	}

	public static string GetString16834()
	{
		return Cache[16834] ?? LoadString(16834, 338513, 19);
	}

	public static string GetString16835()
	{
		return Cache[16835] ?? LoadString(16835, 338532, 18);
	}

	public static string GetString16836()
	{
		return Cache[16836] ?? LoadString(16836, 338550, 18);
	}

	public static string GetString16837()
	{
		return Cache[16837] ?? LoadString(16837, 338568, 25);
	}

	public static string GetString16838()
	{
		return Cache[16838] ?? LoadString(16838, 338593, 30);
	}

	public static string GetString16839()
	{
		return Cache[16839] ?? LoadString(16839, 338623, 28);
	}

	public static string GetString16840()
	{
		return Cache[16840] ?? LoadString(16840, 338651, 10);
	}

	public static string GetString16841()
	{
		return Cache[16841] ?? LoadString(16841, 338661, 12);
	}

	public static string GetString16842()
	{
		return Cache[16842] ?? LoadString(16842, 338673, 15);
	}

	public static string GetString16843()
	{
		// Accessors 16843 and 16844 both use count 2, giving starts 338688, then 338690, then
		// 338692.
		return Cache[16843] ?? LoadString(16843, 338688, 2);
	}

	public static string GetString16844()
	{
		return Cache[16844] ?? LoadString(16844, 338690, 2);
	}

	public static string GetString16845()
	{
		return Cache[16845] ?? LoadString(16845, 338692, 23);
	}

	public static string GetString16846()
	{
		return Cache[16846] ?? LoadString(16846, 338715, 20);
	}

	public static string GetString16847()
	{
		// Count 217 moves the start from 338735 to 338952.
		return Cache[16847] ?? LoadString(16847, 338735, 217);
	}

	public static string GetString16848()
	{
		return Cache[16848] ?? LoadString(16848, 338952, 2);
	}

	public static string GetString16849()
	{
		return Cache[16849] ?? LoadString(16849, 338954, 2);
	}

	public static string GetString16850()
	{
		return Cache[16850] ?? LoadString(16850, 338956, 3);
	}

	public static string GetString16851()
	{
		return Cache[16851] ?? LoadString(16851, 338959, 3);
	}

	public static string GetString16852()
	{
		return Cache[16852] ?? LoadString(16852, 338962, 11);
	}

	public static string GetString16853()
	{
		// Count 247: 338973 + 247 = 339220.
		return Cache[16853] ?? LoadString(16853, 338973, 247);
	}

	public static string GetString16854()
	{
		return Cache[16854] ?? LoadString(16854, 339220, 2);
	}

	public static string GetString16855()
	{
		return Cache[16855] ?? LoadString(16855, 339222, 11);
	}

	public static string GetString16856()
	{
		// Count 273: 339233 + 273 = 339506.
		return Cache[16856] ?? LoadString(16856, 339233, 273);
	}

	public static string GetString16857()
	{
		return Cache[16857] ?? LoadString(16857, 339506, 9);
	}

	public static string GetString16858()
	{
		// Count 275 is the largest in the table. 339515 + 275 = 339790, which is the next
		// accessor's start.
		return Cache[16858] ?? LoadString(16858, 339515, 275);
	}

	public static string GetString16859()
	{
		return Cache[16859] ?? LoadString(16859, 339790, 2);
	}

	public static string GetString16860()
	{
		return Cache[16860] ?? LoadString(16860, 339792, 9);
	}

	public static string GetString16861()
	{
		// Count 240 is the last count above 200: 339801 + 240 = 340041. The nine large counts from
		// 16804 to 16861 add up to 2237 of the 3130 units between the starts of 16800 and 16900.
		return Cache[16861] ?? LoadString(16861, 339801, 240);
	}

	public static string GetString16862()
	{
		return Cache[16862] ?? LoadString(16862, 340041, 3);
	}

	public static string GetString16863()
	{
		return Cache[16863] ?? LoadString(16863, 340044, 3);
	}

	public static string GetString16864()
	{
		return Cache[16864] ?? LoadString(16864, 340047, 4);
	}

	public static string GetString16865()
	{
		return Cache[16865] ?? LoadString(16865, 340051, 3);
	}

	public static string GetString16866()
	{
		return Cache[16866] ?? LoadString(16866, 340054, 22);
	}

	public static string GetString16867()
	{
		return Cache[16867] ?? LoadString(16867, 340076, 3);
	}

	public static string GetString16868()
	{
		return Cache[16868] ?? LoadString(16868, 340079, 12);
	}

	public static string GetString16869()
	{
		return Cache[16869] ?? LoadString(16869, 340091, 20);
	}

	public static string GetString16870()
	{
		return Cache[16870] ?? LoadString(16870, 340111, 5);
	}

	public static string GetString16871()
	{
		return Cache[16871] ?? LoadString(16871, 340116, 10);
	}

	public static string GetString16872()
	{
		return Cache[16872] ?? LoadString(16872, 340126, 15);
	}

	public static string GetString16873()
	{
		return Cache[16873] ?? LoadString(16873, 340141, 8);
	}

	public static string GetString16874()
	{
		// Count 4 moves the start from 340149 to 340153.
		return Cache[16874] ?? LoadString(16874, 340149, 4);
	}

	public static string GetString16875()
	{
		return Cache[16875] ?? LoadString(16875, 340153, 16);
	}

	public static string GetString16876()
	{
		return Cache[16876] ?? LoadString(16876, 340169, 7);
	}

	public static string GetString16877()
	{
		return Cache[16877] ?? LoadString(16877, 340176, 9);
	}

	public static string GetString16878()
	{
		return Cache[16878] ?? LoadString(16878, 340185, 12);
	}

	public static string GetString16879()
	{
		return Cache[16879] ?? LoadString(16879, 340197, 14);
	}

	public static string GetString16880()
	{
		return Cache[16880] ?? LoadString(16880, 340211, 2);
	}

	public static string GetString16881()
	{
		return Cache[16881] ?? LoadString(16881, 340213, 3);
	}

	public static string GetString16882()
	{
		return Cache[16882] ?? LoadString(16882, 340216, 8);
	}

	public static string GetString16883()
	{
		return Cache[16883] ?? LoadString(16883, 340224, 9);
	}

	public static string GetString16884()
	{
		return Cache[16884] ?? LoadString(16884, 340233, 3);
	}

	public static string GetString16885()
	{
		return Cache[16885] ?? LoadString(16885, 340236, 13);
	}

	public static string GetString16886()
	{
		// Count 7 takes the start from 340249 to 340256.
		return Cache[16886] ?? LoadString(16886, 340249, 7);
	}

	public static string GetString16887()
	{
		return Cache[16887] ?? LoadString(16887, 340256, 12);
	}

	public static string GetString16888()
	{
		return Cache[16888] ?? LoadString(16888, 340268, 6);
	}

	public static string GetString16889()
	{
		return Cache[16889] ?? LoadString(16889, 340274, 9);
	}

	public static string GetString16890()
	{
		return Cache[16890] ?? LoadString(16890, 340283, 3);
	}

	public static string GetString16891()
	{
		return Cache[16891] ?? LoadString(16891, 340286, 11);
	}

	public static string GetString16892()
	{
		return Cache[16892] ?? LoadString(16892, 340297, 8);
	}

	public static string GetString16893()
	{
		return Cache[16893] ?? LoadString(16893, 340305, 3);
	}

	public static string GetString16894()
	{
		return Cache[16894] ?? LoadString(16894, 340308, 10);
	}

	public static string GetString16895()
	{
		return Cache[16895] ?? LoadString(16895, 340318, 13);
	}

	public static string GetString16896()
	{
		return Cache[16896] ?? LoadString(16896, 340331, 10);
	}

	public static string GetString16897()
	{
		return Cache[16897] ?? LoadString(16897, 340341, 3);
	}

	public static string GetString16898()
	{
		return Cache[16898] ?? LoadString(16898, 340344, 12);
	}

	public static string GetString16899()
	{
		return Cache[16899] ?? LoadString(16899, 340356, 7);
	}

	public static string GetString16900()
	{
		// Accessor 16900 starts at 340363, which is 3130 above the 337233 of accessor 16800.
		return Cache[16900] ?? LoadString(16900, 340363, 4);
	}

	public static string GetString16901()
	{
		return Cache[16901] ?? LoadString(16901, 340367, 3);
	}

	public static string GetString16902()
	{
		return Cache[16902] ?? LoadString(16902, 340370, 8);
	}

	public static string GetString16903()
	{
		return Cache[16903] ?? LoadString(16903, 340378, 5);
	}

	public static string GetString16904()
	{
		return Cache[16904] ?? LoadString(16904, 340383, 3);
	}

	public static string GetString16905()
	{
		return Cache[16905] ?? LoadString(16905, 340386, 12);
	}

	public static string GetString16906()
	{
		return Cache[16906] ?? LoadString(16906, 340398, 16);
	}

	public static string GetString16907()
	{
		// Count 13 moves the start from 340414 to 340427.
		return Cache[16907] ?? LoadString(16907, 340414, 13);
	}

	public static string GetString16908()
	{
		return Cache[16908] ?? LoadString(16908, 340427, 12);
	}

	public static string GetString16909()
	{
		return Cache[16909] ?? LoadString(16909, 340439, 13);
	}

	public static string GetString16910()
	{
		return Cache[16910] ?? LoadString(16910, 340452, 19);
	}

	public static string GetString16911()
	{
		return Cache[16911] ?? LoadString(16911, 340471, 20);
	}

	public static string GetString16912()
	{
		return Cache[16912] ?? LoadString(16912, 340491, 17);
	}

	public static string GetString16913()
	{
		return Cache[16913] ?? LoadString(16913, 340508, 20);
	}

	public static string GetString16914()
	{
		return Cache[16914] ?? LoadString(16914, 340528, 14);
	}

	public static string GetString16915()
	{
		return Cache[16915] ?? LoadString(16915, 340542, 13);
	}

	public static string GetString16916()
	{
		return Cache[16916] ?? LoadString(16916, 340555, 13);
	}

	public static string GetString16917()
	{
		return Cache[16917] ?? LoadString(16917, 340568, 13);
	}

	public static string GetString16918()
	{
		// Count 11 follows three accessors of count 13 in a row (16915 to 16917): 340581 + 11 =
		// 340592.
		return Cache[16918] ?? LoadString(16918, 340581, 11);
	}

	public static string GetString16919()
	{
		return Cache[16919] ?? LoadString(16919, 340592, 10);
	}

	public static string GetString16920()
	{
		return Cache[16920] ?? LoadString(16920, 340602, 10);
	}

	public static string GetString16921()
	{
		return Cache[16921] ?? LoadString(16921, 340612, 18);
	}

	/// <summary>
	/// Last accessor: slot 16922, start 340630, count 10, so the run ends at 340640. An accessor
	/// added after it would start at 340640 and would need Cache to have more than 16923 slots.
	/// </summary>
	public static string GetString16922()
	{
		return Cache[16922] ?? LoadString(16922, 340630, 10);
	}
}
