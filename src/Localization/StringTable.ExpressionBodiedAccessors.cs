/*
 * Serves 328 numbered strings, indexes 17579 through 17906, each through its own static accessor
 * on the partial StringTable class. Each accessor first reads the shared StringTable.Cache slot
 * for its index. It calls awuk only when that slot holds null. Each awuk call passes the index, a
 * start position and a length. The start positions form an unbroken chain: each one equals the
 * previous start plus the previous length, so the run covers 358362 up to 366596 with no gaps or
 * overlaps, 8234 units in all. Cache is the only state the accessors share, and they can be called
 * in any order.
 */
namespace Localization
{
    internal partial class StringTable
    {
        /// <summary>
        /// The null-coalescing operator reads Cache[17579] once. A non-null value is returned at
        /// once and awuk is not called. On null, the accessor passes 17579, start 358362 and length
        /// 9 to awuk and returns that result unchanged, null included. The accessor never writes to
        /// Cache, so whether a later call hits the cache depends entirely on awuk.
        /// </summary>
        public static string GetString17579() => StringTable.Cache[17579] ?? awuk(17579, 358362, 9);

        /// <summary>
        /// Start 358371 is the previous start 358362 plus that entry's length 9. Every later
        /// accessor keeps the same rule, start(n+1) = start(n) + length(n). Changing one length
        /// without shifting each later start would make neighbouring ranges overlap or leave a gap.
        /// </summary>
        public static string GetString17580() => StringTable.Cache[17580] ?? awuk(17580, 358371, 22);

        /// <summary>
        /// Length 56 puts the next start at 358393 + 56 = 358449, which is the value GetString17582
        /// passes. Lengths differ from entry to entry, so a start cannot be worked out from the
        /// index alone; it has to be summed along the chain.
        /// </summary>
        public static string GetString17581() => StringTable.Cache[17581] ?? awuk(17581, 358393, 56);

        /// <summary>
        /// The index appears three times in each accessor: in the method name, in the Cache
        /// subscript and as awuk's first argument. All three agree in every accessor here. A copied
        /// accessor where only one of them changed would check one cache slot but pass a different
        /// index to awuk.
        /// </summary>
        public static string GetString17582() => StringTable.Cache[17582] ?? awuk(17582, 358449, 17);

        public static string GetString17583() => StringTable.Cache[17583] ?? awuk(17583, 358466, 28);

        public static string GetString17584() => StringTable.Cache[17584] ?? awuk(17584, 358494, 26);

        /// <summary>
        /// At 68 units, this is the longest range so far: 358520 + 68 = 358588, where
        /// GetString17586 begins. Long and short ranges sit side by side, so the size of one entry
        /// says nothing about its neighbours.
        /// </summary>
        public static string GetString17585() => StringTable.Cache[17585] ?? awuk(17585, 358520, 68);

        public static string GetString17586() => StringTable.Cache[17586] ?? awuk(17586, 358588, 14);

        public static string GetString17587() => StringTable.Cache[17587] ?? awuk(17587, 358602, 28);

        public static string GetString17588() => StringTable.Cache[17588] ?? awuk(17588, 358630, 26);

        public static string GetString17589() => StringTable.Cache[17589] ?? awuk(17589, 358656, 33);

        public static string GetString17590() => StringTable.Cache[17590] ?? awuk(17590, 358689, 21);

        public static string GetString17591() => StringTable.Cache[17591] ?? awuk(17591, 358710, 26);

        public static string GetString17592() => StringTable.Cache[17592] ?? awuk(17592, 358736, 24);

        /// <summary>
        /// 358760 + 46 = 358806. Adding a new accessor here, between 17593 and 17594, would need a
        /// new index and would push every later start forward by the new length. Without that
        /// shift, the new range would overlap the 20-unit range that GetString17594 reads.
        /// </summary>
        public static string GetString17593() => StringTable.Cache[17593] ?? awuk(17593, 358760, 46);

        public static string GetString17594() => StringTable.Cache[17594] ?? awuk(17594, 358806, 20);

        public static string GetString17595() => StringTable.Cache[17595] ?? awuk(17595, 358826, 30);

        public static string GetString17596() => StringTable.Cache[17596] ?? awuk(17596, 358856, 17);

        public static string GetString17597() => StringTable.Cache[17597] ?? awuk(17597, 358873, 21);

        public static string GetString17598() => StringTable.Cache[17598] ?? awuk(17598, 358894, 19);

        public static string GetString17599() => StringTable.Cache[17599] ?? awuk(17599, 358913, 25);

        /// <summary>
        /// The range for 17600 ends at 358938 + 15 = 358953. The 21 entries from 17579 through
        /// 17599 therefore take 358938 − 358362 = 576 units, and adding this entry makes 591. The
        /// chain carries on across round index numbers without any reset.
        /// </summary>
        public static string GetString17600() => StringTable.Cache[17600] ?? awuk(17600, 358938, 15);

        /// <summary>
        /// With length 57, the range runs from 358953 to 359010. The next start, 359010, is exactly
        /// that sum.
        /// </summary>
        public static string GetString17601() => StringTable.Cache[17601] ?? awuk(17601, 358953, 57);

        public static string GetString17602() => StringTable.Cache[17602] ?? awuk(17602, 359010, 21);

        public static string GetString17603() => StringTable.Cache[17603] ?? awuk(17603, 359031, 18);

        public static string GetString17604() => StringTable.Cache[17604] ?? awuk(17604, 359049, 16);

        public static string GetString17605() => StringTable.Cache[17605] ?? awuk(17605, 359065, 38);

        public static string GetString17606() => StringTable.Cache[17606] ?? awuk(17606, 359103, 16);

        public static string GetString17607() => StringTable.Cache[17607] ?? awuk(17607, 359119, 22);

        public static string GetString17608() => StringTable.Cache[17608] ?? awuk(17608, 359141, 20);

        public static string GetString17609() => StringTable.Cache[17609] ?? awuk(17609, 359161, 28);

        public static string GetString17610() => StringTable.Cache[17610] ?? awuk(17610, 359189, 26);

        /// <summary>
        /// 359215 + 20 = 359235, where GetString17612 starts. The short lengths around here, 18 to
        /// 26, are typical of the middle of the run.
        /// </summary>
        public static string GetString17611() => StringTable.Cache[17611] ?? awuk(17611, 359215, 20);

        public static string GetString17612() => StringTable.Cache[17612] ?? awuk(17612, 359235, 18);

        public static string GetString17613() => StringTable.Cache[17613] ?? awuk(17613, 359253, 21);

        public static string GetString17614() => StringTable.Cache[17614] ?? awuk(17614, 359274, 19);

        public static string GetString17615() => StringTable.Cache[17615] ?? awuk(17615, 359293, 26);

        public static string GetString17616() => StringTable.Cache[17616] ?? awuk(17616, 359319, 24);

        public static string GetString17617() => StringTable.Cache[17617] ?? awuk(17617, 359343, 20);

        public static string GetString17618() => StringTable.Cache[17618] ?? awuk(17618, 359363, 18);

        public static string GetString17619() => StringTable.Cache[17619] ?? awuk(17619, 359381, 36);

        public static string GetString17620() => StringTable.Cache[17620] ?? awuk(17620, 359417, 20);

        public static string GetString17621() => StringTable.Cache[17621] ?? awuk(17621, 359437, 32);

        public static string GetString17622() => StringTable.Cache[17622] ?? awuk(17622, 359469, 33);

        /// <summary>
        /// At 63 units, the range ends at 359502 + 63 = 359565. That figure matches the start of
        /// GetString17624, so the chain still holds after a long entry.
        /// </summary>
        public static string GetString17623() => StringTable.Cache[17623] ?? awuk(17623, 359502, 63);

        public static string GetString17624() => StringTable.Cache[17624] ?? awuk(17624, 359565, 22);

        public static string GetString17625() => StringTable.Cache[17625] ?? awuk(17625, 359587, 26);

        public static string GetString17626() => StringTable.Cache[17626] ?? awuk(17626, 359613, 28);

        public static string GetString17627() => StringTable.Cache[17627] ?? awuk(17627, 359641, 34);

        public static string GetString17628() => StringTable.Cache[17628] ?? awuk(17628, 359675, 23);

        public static string GetString17629() => StringTable.Cache[17629] ?? awuk(17629, 359698, 24);

        public static string GetString17630() => StringTable.Cache[17630] ?? awuk(17630, 359722, 25);

        /// <summary>
        /// A 70-unit range from 359747 ends at 359817. The very next accessor starts there with
        /// only 2 units, which shows the jump from one of the longest entries so far to one of the
        /// shortest.
        /// </summary>
        public static string GetString17631() => StringTable.Cache[17631] ?? awuk(17631, 359747, 70);

        /// <summary>
        /// Length 2 covers 359817 to 359819. Short ranges go through the same cache-then-awuk path
        /// as long ones; no accessor here treats any length specially.
        /// </summary>
        public static string GetString17632() => StringTable.Cache[17632] ?? awuk(17632, 359817, 2);

        public static string GetString17633() => StringTable.Cache[17633] ?? awuk(17633, 359819, 29);

        public static string GetString17634() => StringTable.Cache[17634] ?? awuk(17634, 359848, 27);

        public static string GetString17635() => StringTable.Cache[17635] ?? awuk(17635, 359875, 28);

        public static string GetString17636() => StringTable.Cache[17636] ?? awuk(17636, 359903, 20);

        public static string GetString17637() => StringTable.Cache[17637] ?? awuk(17637, 359923, 28);

        public static string GetString17638() => StringTable.Cache[17638] ?? awuk(17638, 359951, 29);

        public static string GetString17639() => StringTable.Cache[17639] ?? awuk(17639, 359980, 21);

        /// <summary>
        /// By this entry the chain has moved 360001 − 358362 = 1639 units over the 61 accessors
        /// from 17579 through 17639. This entry's start, 360001, is also the previous start 359980
        /// plus that entry's length 21.
        /// </summary>
        public static string GetString17640() => StringTable.Cache[17640] ?? awuk(17640, 360001, 14);

        public static string GetString17641() => StringTable.Cache[17641] ?? awuk(17641, 360015, 22);

        public static string GetString17642() => StringTable.Cache[17642] ?? awuk(17642, 360037, 31);

        public static string GetString17643() => StringTable.Cache[17643] ?? awuk(17643, 360068, 32);

        public static string GetString17644() => StringTable.Cache[17644] ?? awuk(17644, 360100, 57);

        public static string GetString17645() => StringTable.Cache[17645] ?? awuk(17645, 360157, 31);

        public static string GetString17646() => StringTable.Cache[17646] ?? awuk(17646, 360188, 51);

        public static string GetString17647() => StringTable.Cache[17647] ?? awuk(17647, 360239, 22);

        public static string GetString17648() => StringTable.Cache[17648] ?? awuk(17648, 360261, 64);

        /// <summary>
        /// 360325 + 24 = 360349. Three of the four accessors around this point, 17646, 17648 and
        /// 17650, take lengths of 51, 64 and 59, so the chain grows faster here than earlier.
        /// </summary>
        public static string GetString17649() => StringTable.Cache[17649] ?? awuk(17649, 360325, 24);

        public static string GetString17650() => StringTable.Cache[17650] ?? awuk(17650, 360349, 59);

        public static string GetString17651() => StringTable.Cache[17651] ?? awuk(17651, 360408, 29);

        public static string GetString17652() => StringTable.Cache[17652] ?? awuk(17652, 360437, 33);

        public static string GetString17653() => StringTable.Cache[17653] ?? awuk(17653, 360470, 30);

        public static string GetString17654() => StringTable.Cache[17654] ?? awuk(17654, 360500, 51);

        public static string GetString17655() => StringTable.Cache[17655] ?? awuk(17655, 360551, 31);

        public static string GetString17656() => StringTable.Cache[17656] ?? awuk(17656, 360582, 53);

        public static string GetString17657() => StringTable.Cache[17657] ?? awuk(17657, 360635, 35);

        /// <summary>
        /// With length 60, the range ends at 360670 + 60 = 360730, the start of GetString17659. The
        /// chain keeps holding through this stretch of long entries.
        /// </summary>
        public static string GetString17658() => StringTable.Cache[17658] ?? awuk(17658, 360670, 60);

        public static string GetString17659() => StringTable.Cache[17659] ?? awuk(17659, 360730, 42);

        public static string GetString17660() => StringTable.Cache[17660] ?? awuk(17660, 360772, 64);

        public static string GetString17661() => StringTable.Cache[17661] ?? awuk(17661, 360836, 36);

        public static string GetString17662() => StringTable.Cache[17662] ?? awuk(17662, 360872, 71);

        public static string GetString17663() => StringTable.Cache[17663] ?? awuk(17663, 360943, 34);

        /// <summary>
        /// Length 77 runs from 360977 to 361054. This stretch alternates: 71, 34, 77, 34, 89, 40,
        /// 91, a long entry followed by a medium one.
        /// </summary>
        public static string GetString17664() => StringTable.Cache[17664] ?? awuk(17664, 360977, 77);

        public static string GetString17665() => StringTable.Cache[17665] ?? awuk(17665, 361054, 34);

        public static string GetString17666() => StringTable.Cache[17666] ?? awuk(17666, 361088, 89);

        public static string GetString17667() => StringTable.Cache[17667] ?? awuk(17667, 361177, 40);

        /// <summary>
        /// At 91 units, the longest so far, the range ends at 361217 + 91 = 361308, the start of
        /// GetString17669.
        /// </summary>
        public static string GetString17668() => StringTable.Cache[17668] ?? awuk(17668, 361217, 91);

        public static string GetString17669() => StringTable.Cache[17669] ?? awuk(17669, 361308, 26);

        /// <summary>
        /// Length 6 runs from 361334 to 361340. The five accessors from 17670 through 17674 take
        /// lengths 6, 20, 9, 20 and 9, summing to 64, and 361334 + 64 = 361398 is where
        /// GetString17675 starts.
        /// </summary>
        public static string GetString17670() => StringTable.Cache[17670] ?? awuk(17670, 361334, 6);

        public static string GetString17671() => StringTable.Cache[17671] ?? awuk(17671, 361340, 20);

        public static string GetString17672() => StringTable.Cache[17672] ?? awuk(17672, 361360, 9);

        public static string GetString17673() => StringTable.Cache[17673] ?? awuk(17673, 361369, 20);

        public static string GetString17674() => StringTable.Cache[17674] ?? awuk(17674, 361389, 9);

        public static string GetString17675() => StringTable.Cache[17675] ?? awuk(17675, 361398, 34);

        public static string GetString17676() => StringTable.Cache[17676] ?? awuk(17676, 361432, 8);

        public static string GetString17677() => StringTable.Cache[17677] ?? awuk(17677, 361440, 35);

        public static string GetString17678() => StringTable.Cache[17678] ?? awuk(17678, 361475, 9);

        public static string GetString17679() => StringTable.Cache[17679] ?? awuk(17679, 361484, 38);

        public static string GetString17680() => StringTable.Cache[17680] ?? awuk(17680, 361522, 25);

        public static string GetString17681() => StringTable.Cache[17681] ?? awuk(17681, 361547, 20);

        public static string GetString17682() => StringTable.Cache[17682] ?? awuk(17682, 361567, 14);

        public static string GetString17683() => StringTable.Cache[17683] ?? awuk(17683, 361581, 24);

        /// <summary>
        /// Length 5, from 361605 to 361610, is the shortest range since the 2-unit entry at 17632.
        /// </summary>
        public static string GetString17684() => StringTable.Cache[17684] ?? awuk(17684, 361605, 5);

        public static string GetString17685() => StringTable.Cache[17685] ?? awuk(17685, 361610, 10);

        public static string GetString17686() => StringTable.Cache[17686] ?? awuk(17686, 361620, 35);

        public static string GetString17687() => StringTable.Cache[17687] ?? awuk(17687, 361655, 12);

        public static string GetString17688() => StringTable.Cache[17688] ?? awuk(17688, 361667, 19);

        public static string GetString17689() => StringTable.Cache[17689] ?? awuk(17689, 361686, 40);

        public static string GetString17690() => StringTable.Cache[17690] ?? awuk(17690, 361726, 15);

        public static string GetString17691() => StringTable.Cache[17691] ?? awuk(17691, 361741, 23);

        /// <summary>
        /// 361764 + 48 = 361812. Long entries are scattered through the run rather than grouped by
        /// index range, so no position can be worked out by multiplying a typical length.
        /// </summary>
        public static string GetString17692() => StringTable.Cache[17692] ?? awuk(17692, 361764, 48);

        public static string GetString17693() => StringTable.Cache[17693] ?? awuk(17693, 361812, 34);

        public static string GetString17694() => StringTable.Cache[17694] ?? awuk(17694, 361846, 27);

        public static string GetString17695() => StringTable.Cache[17695] ?? awuk(17695, 361873, 9);

        public static string GetString17696() => StringTable.Cache[17696] ?? awuk(17696, 361882, 18);

        public static string GetString17697() => StringTable.Cache[17697] ?? awuk(17697, 361900, 17);

        public static string GetString17698() => StringTable.Cache[17698] ?? awuk(17698, 361917, 31);

        public static string GetString17699() => StringTable.Cache[17699] ?? awuk(17699, 361948, 20);

        public static string GetString17700() => StringTable.Cache[17700] ?? awuk(17700, 361968, 44);

        public static string GetString17701() => StringTable.Cache[17701] ?? awuk(17701, 362012, 28);

        public static string GetString17702() => StringTable.Cache[17702] ?? awuk(17702, 362040, 50);

        public static string GetString17703() => StringTable.Cache[17703] ?? awuk(17703, 362090, 12);

        /// <summary>
        /// Length 69 runs from 362102 to 362171. It is followed by shorter lengths of 19, 37, 19
        /// and 29.
        /// </summary>
        public static string GetString17704() => StringTable.Cache[17704] ?? awuk(17704, 362102, 69);

        public static string GetString17705() => StringTable.Cache[17705] ?? awuk(17705, 362171, 19);

        public static string GetString17706() => StringTable.Cache[17706] ?? awuk(17706, 362190, 37);

        public static string GetString17707() => StringTable.Cache[17707] ?? awuk(17707, 362227, 19);

        public static string GetString17708() => StringTable.Cache[17708] ?? awuk(17708, 362246, 29);

        public static string GetString17709() => StringTable.Cache[17709] ?? awuk(17709, 362275, 10);

        public static string GetString17710() => StringTable.Cache[17710] ?? awuk(17710, 362285, 15);

        public static string GetString17711() => StringTable.Cache[17711] ?? awuk(17711, 362300, 16);

        public static string GetString17712() => StringTable.Cache[17712] ?? awuk(17712, 362316, 19);

        public static string GetString17713() => StringTable.Cache[17713] ?? awuk(17713, 362335, 17);

        public static string GetString17714() => StringTable.Cache[17714] ?? awuk(17714, 362352, 17);

        public static string GetString17715() => StringTable.Cache[17715] ?? awuk(17715, 362369, 24);

        public static string GetString17716() => StringTable.Cache[17716] ?? awuk(17716, 362393, 21);

        public static string GetString17717() => StringTable.Cache[17717] ?? awuk(17717, 362414, 16);

        public static string GetString17718() => StringTable.Cache[17718] ?? awuk(17718, 362430, 17);

        public static string GetString17719() => StringTable.Cache[17719] ?? awuk(17719, 362447, 17);

        public static string GetString17720() => StringTable.Cache[17720] ?? awuk(17720, 362464, 17);

        /// <summary>
        /// From 17709 through 17761, every length falls between 10 and 32. Here, 362481 + 14 =
        /// 362495.
        /// </summary>
        public static string GetString17721() => StringTable.Cache[17721] ?? awuk(17721, 362481, 14);

        public static string GetString17722() => StringTable.Cache[17722] ?? awuk(17722, 362495, 32);

        public static string GetString17723() => StringTable.Cache[17723] ?? awuk(17723, 362527, 11);

        public static string GetString17724() => StringTable.Cache[17724] ?? awuk(17724, 362538, 23);

        public static string GetString17725() => StringTable.Cache[17725] ?? awuk(17725, 362561, 14);

        public static string GetString17726() => StringTable.Cache[17726] ?? awuk(17726, 362575, 15);

        public static string GetString17727() => StringTable.Cache[17727] ?? awuk(17727, 362590, 16);

        public static string GetString17728() => StringTable.Cache[17728] ?? awuk(17728, 362606, 27);

        public static string GetString17729() => StringTable.Cache[17729] ?? awuk(17729, 362633, 29);

        public static string GetString17730() => StringTable.Cache[17730] ?? awuk(17730, 362662, 11);

        public static string GetString17731() => StringTable.Cache[17731] ?? awuk(17731, 362673, 15);

        public static string GetString17732() => StringTable.Cache[17732] ?? awuk(17732, 362688, 22);

        public static string GetString17733() => StringTable.Cache[17733] ?? awuk(17733, 362710, 14);

        public static string GetString17734() => StringTable.Cache[17734] ?? awuk(17734, 362724, 18);

        public static string GetString17735() => StringTable.Cache[17735] ?? awuk(17735, 362742, 20);

        public static string GetString17736() => StringTable.Cache[17736] ?? awuk(17736, 362762, 21);

        public static string GetString17737() => StringTable.Cache[17737] ?? awuk(17737, 362783, 18);

        public static string GetString17738() => StringTable.Cache[17738] ?? awuk(17738, 362801, 15);

        public static string GetString17739() => StringTable.Cache[17739] ?? awuk(17739, 362816, 16);

        public static string GetString17740() => StringTable.Cache[17740] ?? awuk(17740, 362832, 22);

        public static string GetString17741() => StringTable.Cache[17741] ?? awuk(17741, 362854, 16);

        public static string GetString17742() => StringTable.Cache[17742] ?? awuk(17742, 362870, 19);

        public static string GetString17743() => StringTable.Cache[17743] ?? awuk(17743, 362889, 15);

        /// <summary>
        /// 362904 + 12 = 362916. The 35 accessors from 17744 through 17778 all use lengths of 37 or
        /// less, totalling 363476 − 362904 = 572 units, about 16 each.
        /// </summary>
        public static string GetString17744() => StringTable.Cache[17744] ?? awuk(17744, 362904, 12);

        public static string GetString17745() => StringTable.Cache[17745] ?? awuk(17745, 362916, 20);

        public static string GetString17746() => StringTable.Cache[17746] ?? awuk(17746, 362936, 13);

        public static string GetString17747() => StringTable.Cache[17747] ?? awuk(17747, 362949, 12);

        public static string GetString17748() => StringTable.Cache[17748] ?? awuk(17748, 362961, 15);

        public static string GetString17749() => StringTable.Cache[17749] ?? awuk(17749, 362976, 12);

        public static string GetString17750() => StringTable.Cache[17750] ?? awuk(17750, 362988, 14);

        public static string GetString17751() => StringTable.Cache[17751] ?? awuk(17751, 363002, 16);

        public static string GetString17752() => StringTable.Cache[17752] ?? awuk(17752, 363018, 13);

        public static string GetString17753() => StringTable.Cache[17753] ?? awuk(17753, 363031, 15);

        public static string GetString17754() => StringTable.Cache[17754] ?? awuk(17754, 363046, 16);

        public static string GetString17755() => StringTable.Cache[17755] ?? awuk(17755, 363062, 25);

        public static string GetString17756() => StringTable.Cache[17756] ?? awuk(17756, 363087, 16);

        public static string GetString17757() => StringTable.Cache[17757] ?? awuk(17757, 363103, 15);

        public static string GetString17758() => StringTable.Cache[17758] ?? awuk(17758, 363118, 11);

        public static string GetString17759() => StringTable.Cache[17759] ?? awuk(17759, 363129, 19);

        public static string GetString17760() => StringTable.Cache[17760] ?? awuk(17760, 363148, 16);

        public static string GetString17761() => StringTable.Cache[17761] ?? awuk(17761, 363164, 14);

        /// <summary>
        /// Length 7, from 363178 to 363185, ties with 17778 as the shortest in its stretch.
        /// </summary>
        public static string GetString17762() => StringTable.Cache[17762] ?? awuk(17762, 363178, 7);

        public static string GetString17763() => StringTable.Cache[17763] ?? awuk(17763, 363185, 21);

        public static string GetString17764() => StringTable.Cache[17764] ?? awuk(17764, 363206, 21);

        public static string GetString17765() => StringTable.Cache[17765] ?? awuk(17765, 363227, 23);

        public static string GetString17766() => StringTable.Cache[17766] ?? awuk(17766, 363250, 25);

        public static string GetString17767() => StringTable.Cache[17767] ?? awuk(17767, 363275, 29);

        public static string GetString17768() => StringTable.Cache[17768] ?? awuk(17768, 363304, 15);

        public static string GetString17769() => StringTable.Cache[17769] ?? awuk(17769, 363319, 13);

        public static string GetString17770() => StringTable.Cache[17770] ?? awuk(17770, 363332, 17);

        public static string GetString17771() => StringTable.Cache[17771] ?? awuk(17771, 363349, 12);

        public static string GetString17772() => StringTable.Cache[17772] ?? awuk(17772, 363361, 15);

        public static string GetString17773() => StringTable.Cache[17773] ?? awuk(17773, 363376, 14);

        public static string GetString17774() => StringTable.Cache[17774] ?? awuk(17774, 363390, 17);

        public static string GetString17775() => StringTable.Cache[17775] ?? awuk(17775, 363407, 13);

        public static string GetString17776() => StringTable.Cache[17776] ?? awuk(17776, 363420, 37);

        public static string GetString17777() => StringTable.Cache[17777] ?? awuk(17777, 363457, 12);

        public static string GetString17778() => StringTable.Cache[17778] ?? awuk(17778, 363469, 7);

        /// <summary>
        /// At 106 units, the longest range in the whole run, it spans 363476 to 363582. The 18
        /// accessors from 17779 through 17796 together take 364488 − 363476 = 1012 units, far more
        /// per entry than the stretch just before.
        /// </summary>
        public static string GetString17779() => StringTable.Cache[17779] ?? awuk(17779, 363476, 106);

        public static string GetString17780() => StringTable.Cache[17780] ?? awuk(17780, 363582, 66);

        public static string GetString17781() => StringTable.Cache[17781] ?? awuk(17781, 363648, 7);

        /// <summary>
        /// Length 98 runs from 363655 to 363753. It sits between a 7-unit entry and a 58-unit
        /// entry, continuing the long/short alternation.
        /// </summary>
        public static string GetString17782() => StringTable.Cache[17782] ?? awuk(17782, 363655, 98);

        public static string GetString17783() => StringTable.Cache[17783] ?? awuk(17783, 363753, 58);

        public static string GetString17784() => StringTable.Cache[17784] ?? awuk(17784, 363811, 19);

        public static string GetString17785() => StringTable.Cache[17785] ?? awuk(17785, 363830, 77);

        public static string GetString17786() => StringTable.Cache[17786] ?? awuk(17786, 363907, 16);

        /// <summary>
        /// 363923 + 102 = 364025. This and 17794's 104 are, after 17779's 106, the only lengths
        /// above 100 in the run.
        /// </summary>
        public static string GetString17787() => StringTable.Cache[17787] ?? awuk(17787, 363923, 102);

        public static string GetString17788() => StringTable.Cache[17788] ?? awuk(17788, 364025, 24);

        public static string GetString17789() => StringTable.Cache[17789] ?? awuk(17789, 364049, 94);

        public static string GetString17790() => StringTable.Cache[17790] ?? awuk(17790, 364143, 12);

        public static string GetString17791() => StringTable.Cache[17791] ?? awuk(17791, 364155, 47);

        public static string GetString17792() => StringTable.Cache[17792] ?? awuk(17792, 364202, 29);

        public static string GetString17793() => StringTable.Cache[17793] ?? awuk(17793, 364231, 37);

        /// <summary>
        /// Length 104 runs from 364268 to 364372. It is the second-longest range, just below
        /// 17779's 106.
        /// </summary>
        public static string GetString17794() => StringTable.Cache[17794] ?? awuk(17794, 364268, 104);

        public static string GetString17795() => StringTable.Cache[17795] ?? awuk(17795, 364372, 29);

        public static string GetString17796() => StringTable.Cache[17796] ?? awuk(17796, 364401, 87);

        /// <summary>
        /// Length 1 is the smallest in the run; only this entry and 17801 use it. The range is
        /// 364488 to 364489, and no accessor here passes length 0.
        /// </summary>
        public static string GetString17797() => StringTable.Cache[17797] ?? awuk(17797, 364488, 1);

        /// <summary>
        /// 364489 + 2 = 364491. Together with the 1-unit entry before it, two very short ranges sit
        /// side by side.
        /// </summary>
        public static string GetString17798() => StringTable.Cache[17798] ?? awuk(17798, 364489, 2);

        public static string GetString17799() => StringTable.Cache[17799] ?? awuk(17799, 364491, 19);

        public static string GetString17800() => StringTable.Cache[17800] ?? awuk(17800, 364510, 57);

        /// <summary>
        /// The second 1-unit range, 364567 to 364568. It follows a 57-unit entry and precedes a
        /// 20-unit one.
        /// </summary>
        public static string GetString17801() => StringTable.Cache[17801] ?? awuk(17801, 364567, 1);

        public static string GetString17802() => StringTable.Cache[17802] ?? awuk(17802, 364568, 20);

        public static string GetString17803() => StringTable.Cache[17803] ?? awuk(17803, 364588, 2);

        public static string GetString17804() => StringTable.Cache[17804] ?? awuk(17804, 364590, 20);

        public static string GetString17805() => StringTable.Cache[17805] ?? awuk(17805, 364610, 31);

        public static string GetString17806() => StringTable.Cache[17806] ?? awuk(17806, 364641, 21);

        public static string GetString17807() => StringTable.Cache[17807] ?? awuk(17807, 364662, 18);

        public static string GetString17808() => StringTable.Cache[17808] ?? awuk(17808, 364680, 20);

        public static string GetString17809() => StringTable.Cache[17809] ?? awuk(17809, 364700, 17);

        public static string GetString17810() => StringTable.Cache[17810] ?? awuk(17810, 364717, 23);

        public static string GetString17811() => StringTable.Cache[17811] ?? awuk(17811, 364740, 22);

        public static string GetString17812() => StringTable.Cache[17812] ?? awuk(17812, 364762, 21);

        public static string GetString17813() => StringTable.Cache[17813] ?? awuk(17813, 364783, 27);

        public static string GetString17814() => StringTable.Cache[17814] ?? awuk(17814, 364810, 19);

        public static string GetString17815() => StringTable.Cache[17815] ?? awuk(17815, 364829, 26);

        public static string GetString17816() => StringTable.Cache[17816] ?? awuk(17816, 364855, 14);

        public static string GetString17817() => StringTable.Cache[17817] ?? awuk(17817, 364869, 19);

        /// <summary>
        /// The 25 accessors from 17818 through 17842 use lengths from 2 to 18. Together they span
        /// 365111 − 364888 = 223 units, under 9 each.
        /// </summary>
        public static string GetString17818() => StringTable.Cache[17818] ?? awuk(17818, 364888, 6);

        public static string GetString17819() => StringTable.Cache[17819] ?? awuk(17819, 364894, 9);

        public static string GetString17820() => StringTable.Cache[17820] ?? awuk(17820, 364903, 6);

        public static string GetString17821() => StringTable.Cache[17821] ?? awuk(17821, 364909, 6);

        public static string GetString17822() => StringTable.Cache[17822] ?? awuk(17822, 364915, 12);

        public static string GetString17823() => StringTable.Cache[17823] ?? awuk(17823, 364927, 8);

        public static string GetString17824() => StringTable.Cache[17824] ?? awuk(17824, 364935, 10);

        public static string GetString17825() => StringTable.Cache[17825] ?? awuk(17825, 364945, 9);

        public static string GetString17826() => StringTable.Cache[17826] ?? awuk(17826, 364954, 16);

        public static string GetString17827() => StringTable.Cache[17827] ?? awuk(17827, 364970, 15);

        public static string GetString17828() => StringTable.Cache[17828] ?? awuk(17828, 364985, 8);

        public static string GetString17829() => StringTable.Cache[17829] ?? awuk(17829, 364993, 8);

        public static string GetString17830() => StringTable.Cache[17830] ?? awuk(17830, 365001, 8);

        /// <summary>
        /// Length 3 runs from 365009 to 365012. Three 8-unit entries come just before it: 364985,
        /// 364993 and 365001.
        /// </summary>
        public static string GetString17831() => StringTable.Cache[17831] ?? awuk(17831, 365009, 3);

        public static string GetString17832() => StringTable.Cache[17832] ?? awuk(17832, 365012, 11);

        public static string GetString17833() => StringTable.Cache[17833] ?? awuk(17833, 365023, 11);

        public static string GetString17834() => StringTable.Cache[17834] ?? awuk(17834, 365034, 18);

        public static string GetString17835() => StringTable.Cache[17835] ?? awuk(17835, 365052, 12);

        public static string GetString17836() => StringTable.Cache[17836] ?? awuk(17836, 365064, 11);

        public static string GetString17837() => StringTable.Cache[17837] ?? awuk(17837, 365075, 18);

        public static string GetString17838() => StringTable.Cache[17838] ?? awuk(17838, 365093, 3);

        public static string GetString17839() => StringTable.Cache[17839] ?? awuk(17839, 365096, 5);

        /// <summary>
        /// Length 2, from 365101 to 365103, is the shortest in the tight group that also holds
        /// 17838 through 17842 (3, 5, 2, 3, 5).
        /// </summary>
        public static string GetString17840() => StringTable.Cache[17840] ?? awuk(17840, 365101, 2);

        public static string GetString17841() => StringTable.Cache[17841] ?? awuk(17841, 365103, 3);

        public static string GetString17842() => StringTable.Cache[17842] ?? awuk(17842, 365106, 5);

        public static string GetString17843() => StringTable.Cache[17843] ?? awuk(17843, 365111, 16);

        public static string GetString17844() => StringTable.Cache[17844] ?? awuk(17844, 365127, 33);

        /// <summary>
        /// Length 76 runs from 365160 to 365236. It is the only length above 40 between index 17801
        /// and index 17876.
        /// </summary>
        public static string GetString17845() => StringTable.Cache[17845] ?? awuk(17845, 365160, 76);

        public static string GetString17846() => StringTable.Cache[17846] ?? awuk(17846, 365236, 11);

        public static string GetString17847() => StringTable.Cache[17847] ?? awuk(17847, 365247, 12);

        public static string GetString17848() => StringTable.Cache[17848] ?? awuk(17848, 365259, 6);

        public static string GetString17849() => StringTable.Cache[17849] ?? awuk(17849, 365265, 9);

        public static string GetString17850() => StringTable.Cache[17850] ?? awuk(17850, 365274, 8);

        public static string GetString17851() => StringTable.Cache[17851] ?? awuk(17851, 365282, 7);

        public static string GetString17852() => StringTable.Cache[17852] ?? awuk(17852, 365289, 13);

        public static string GetString17853() => StringTable.Cache[17853] ?? awuk(17853, 365302, 21);

        public static string GetString17854() => StringTable.Cache[17854] ?? awuk(17854, 365323, 12);

        public static string GetString17855() => StringTable.Cache[17855] ?? awuk(17855, 365335, 12);

        /// <summary>
        /// 365347 + 3 = 365350. Because each start is the previous end, resizing a short entry like
        /// this one still moves every start after it.
        /// </summary>
        public static string GetString17856() => StringTable.Cache[17856] ?? awuk(17856, 365347, 3);

        public static string GetString17857() => StringTable.Cache[17857] ?? awuk(17857, 365350, 8);

        public static string GetString17858() => StringTable.Cache[17858] ?? awuk(17858, 365358, 7);

        public static string GetString17859() => StringTable.Cache[17859] ?? awuk(17859, 365365, 8);

        public static string GetString17860() => StringTable.Cache[17860] ?? awuk(17860, 365373, 16);

        public static string GetString17861() => StringTable.Cache[17861] ?? awuk(17861, 365389, 9);

        public static string GetString17862() => StringTable.Cache[17862] ?? awuk(17862, 365398, 9);

        public static string GetString17863() => StringTable.Cache[17863] ?? awuk(17863, 365407, 9);

        public static string GetString17864() => StringTable.Cache[17864] ?? awuk(17864, 365416, 20);

        public static string GetString17865() => StringTable.Cache[17865] ?? awuk(17865, 365436, 8);

        public static string GetString17866() => StringTable.Cache[17866] ?? awuk(17866, 365444, 10);

        public static string GetString17867() => StringTable.Cache[17867] ?? awuk(17867, 365454, 6);

        public static string GetString17868() => StringTable.Cache[17868] ?? awuk(17868, 365460, 5);

        public static string GetString17869() => StringTable.Cache[17869] ?? awuk(17869, 365465, 6);

        public static string GetString17870() => StringTable.Cache[17870] ?? awuk(17870, 365471, 7);

        public static string GetString17871() => StringTable.Cache[17871] ?? awuk(17871, 365478, 14);

        public static string GetString17872() => StringTable.Cache[17872] ?? awuk(17872, 365492, 7);

        public static string GetString17873() => StringTable.Cache[17873] ?? awuk(17873, 365499, 16);

        public static string GetString17874() => StringTable.Cache[17874] ?? awuk(17874, 365515, 12);

        public static string GetString17875() => StringTable.Cache[17875] ?? awuk(17875, 365527, 31);

        /// <summary>
        /// Length 3 runs from 365558 to 365561. The next accessor takes 64 units, so neighbouring
        /// sizes can differ by more than twenty times.
        /// </summary>
        public static string GetString17876() => StringTable.Cache[17876] ?? awuk(17876, 365558, 3);

        public static string GetString17877() => StringTable.Cache[17877] ?? awuk(17877, 365561, 64);

        public static string GetString17878() => StringTable.Cache[17878] ?? awuk(17878, 365625, 24);

        public static string GetString17879() => StringTable.Cache[17879] ?? awuk(17879, 365649, 8);

        /// <summary>
        /// Lengths 2 and 2 in a row, 365657 to 365659 and 365659 to 365661. They are followed by
        /// four long entries of 59, 68, 86 and 51.
        /// </summary>
        public static string GetString17880() => StringTable.Cache[17880] ?? awuk(17880, 365657, 2);

        public static string GetString17881() => StringTable.Cache[17881] ?? awuk(17881, 365659, 2);

        public static string GetString17882() => StringTable.Cache[17882] ?? awuk(17882, 365661, 59);

        public static string GetString17883() => StringTable.Cache[17883] ?? awuk(17883, 365720, 68);

        /// <summary>
        /// Length 86 runs from 365788 to 365874. The six accessors from 17882 through 17887 span
        /// 366031 − 365661 = 370 units.
        /// </summary>
        public static string GetString17884() => StringTable.Cache[17884] ?? awuk(17884, 365788, 86);

        public static string GetString17885() => StringTable.Cache[17885] ?? awuk(17885, 365874, 51);

        public static string GetString17886() => StringTable.Cache[17886] ?? awuk(17886, 365925, 48);

        public static string GetString17887() => StringTable.Cache[17887] ?? awuk(17887, 365973, 58);

        public static string GetString17888() => StringTable.Cache[17888] ?? awuk(17888, 366031, 5);

        /// <summary>
        /// Two 4-unit ranges follow each other: 366036 to 366040 and 366040 to 366044.
        /// </summary>
        public static string GetString17889() => StringTable.Cache[17889] ?? awuk(17889, 366036, 4);

        public static string GetString17890() => StringTable.Cache[17890] ?? awuk(17890, 366040, 4);

        public static string GetString17891() => StringTable.Cache[17891] ?? awuk(17891, 366044, 46);

        /// <summary>
        /// Length 89, from 366090 to 366179, matches 17666 as the third-longest length outside the
        /// 17779 to 17796 stretch, after 17668's 91 and 17884's 86 is below it.
        /// </summary>
        public static string GetString17892() => StringTable.Cache[17892] ?? awuk(17892, 366090, 89);

        public static string GetString17893() => StringTable.Cache[17893] ?? awuk(17893, 366179, 9);

        public static string GetString17894() => StringTable.Cache[17894] ?? awuk(17894, 366188, 83);

        public static string GetString17895() => StringTable.Cache[17895] ?? awuk(17895, 366271, 19);

        public static string GetString17896() => StringTable.Cache[17896] ?? awuk(17896, 366290, 9);

        public static string GetString17897() => StringTable.Cache[17897] ?? awuk(17897, 366299, 15);

        /// <summary>
        /// 366314 + 3 = 366317. After this entry, lengths climb again through 14, 44, 20, 34, 32,
        /// 12 and 53.
        /// </summary>
        public static string GetString17898() => StringTable.Cache[17898] ?? awuk(17898, 366314, 3);

        public static string GetString17899() => StringTable.Cache[17899] ?? awuk(17899, 366317, 14);

        public static string GetString17900() => StringTable.Cache[17900] ?? awuk(17900, 366331, 44);

        public static string GetString17901() => StringTable.Cache[17901] ?? awuk(17901, 366375, 20);

        public static string GetString17902() => StringTable.Cache[17902] ?? awuk(17902, 366395, 34);

        public static string GetString17903() => StringTable.Cache[17903] ?? awuk(17903, 366429, 32);

        public static string GetString17904() => StringTable.Cache[17904] ?? awuk(17904, 366461, 12);

        /// <summary>
        /// 366473 + 53 = 366526, the start of the last accessor.
        /// </summary>
        public static string GetString17905() => StringTable.Cache[17905] ?? awuk(17905, 366473, 53);

        /// <summary>
        /// The last range runs from 366526 to 366526 + 70 = 366596. A new accessor for index 17907
        /// would have to start at 366596 to keep the chain unbroken.
        /// </summary>
        public static string GetString17906() => StringTable.Cache[17906] ?? awuk(17906, 366526, 70);
    }
}
