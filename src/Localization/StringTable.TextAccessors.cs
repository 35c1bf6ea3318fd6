/*
 * Returns strings through static accessors Text29115 to Text29286 of one partial StringTable
 * class, all built the same way. Each reads StringTable.Cache at its own id and returns a non-null
 * entry as is. Only a null entry makes it call StringTable.LoadString with that id and two more
 * numbers. Those second and third numbers chain without gaps: each accessor's second number is the
 * previous one's second plus third, as in 677826 + 9 = 677835 from Text29115 to Text29116. No
 * accessor depends on another, so they can be called in any order.
 */
namespace Localization
{
    internal partial class StringTable
    {
        #region Methods

        /// <summary>
        /// The id 29115 appears three times in each accessor: in the method name, as the Cache
        /// index and as LoadString's first argument. Every accessor in this file keeps the three
        /// equal, and a new accessor has to as well.
        /// </summary>
        public static string Text29115()
        {
            // The ?? operator evaluates LoadString only when Cache[29115] is null, so a non-null
            // entry at this index skips the loader entirely; the accessor itself never writes to
            // Cache.
            return StringTable.Cache[29115] ?? StringTable.LoadString(29115, 677826, 9);
        }

        public static string Text29116()
        {
            // The second number, 677835, is Text29115's 677826 plus its third number 9. This
            // call's 11 in turn gives Text29117 its second number, 677846.
            return StringTable.Cache[29116] ?? StringTable.LoadString(29116, 677835, 11);
        }

        public static string Text29117()
        {
            // 677846 + 19 = 677865, the second number Text29118 passes; every link in the chain
            // can be checked the same way.
            return StringTable.Cache[29117] ?? StringTable.LoadString(29117, 677846, 19);
        }

        public static string Text29118()
        {
            return StringTable.Cache[29118] ?? StringTable.LoadString(29118, 677865, 10);
        }

        public static string Text29119()
        {
            return StringTable.Cache[29119] ?? StringTable.LoadString(29119, 677875, 26);
        }

        public static string Text29120()
        {
            // 105 is the largest third number in the file, so the step to the next accessor is
            // widest here: 677901 + 105 = 678006.
            return StringTable.Cache[29120] ?? StringTable.LoadString(29120, 677901, 105);
        }

        public static string Text29121()
        {
            // Opens at 678006, where Text29120's 677901 plus 105 ends, then adds 49 to reach
            // 678055 for Text29122.
            return StringTable.Cache[29121] ?? StringTable.LoadString(29121, 678006, 49);
        }

        public static string Text29122()
        {
            return StringTable.Cache[29122] ?? StringTable.LoadString(29122, 678055, 29);
        }

        public static string Text29123()
        {
            return StringTable.Cache[29123] ?? StringTable.LoadString(29123, 678084, 50);
        }

        public static string Text29124()
        {
            return StringTable.Cache[29124] ?? StringTable.LoadString(29124, 678134, 16);
        }

        public static string Text29125()
        {
            return StringTable.Cache[29125] ?? StringTable.LoadString(29125, 678150, 44);
        }

        public static string Text29126()
        {
            return StringTable.Cache[29126] ?? StringTable.LoadString(29126, 678194, 23);
        }

        public static string Text29127()
        {
            // Text29127 and Text29128 both pass 26, so their second numbers step evenly: 678217,
            // 678243, then 678269 for Text29129.
            return StringTable.Cache[29127] ?? StringTable.LoadString(29127, 678217, 26);
        }

        public static string Text29128()
        {
            return StringTable.Cache[29128] ?? StringTable.LoadString(29128, 678243, 26);
        }

        public static string Text29129()
        {
            return StringTable.Cache[29129] ?? StringTable.LoadString(29129, 678269, 36);
        }

        public static string Text29130()
        {
            return StringTable.Cache[29130] ?? StringTable.LoadString(29130, 678305, 22);
        }

        public static string Text29131()
        {
            return StringTable.Cache[29131] ?? StringTable.LoadString(29131, 678327, 20);
        }

        public static string Text29132()
        {
            // 678347 + 64 = 678411, which Text29133 uses; changing 64 here would break that match
            // unless every later second number moved with it.
            return StringTable.Cache[29132] ?? StringTable.LoadString(29132, 678347, 64);
        }

        public static string Text29133()
        {
            // 678411 + 11 = 678422; Text29134 and Text29135 then both add 20, reaching 678462.
            return StringTable.Cache[29133] ?? StringTable.LoadString(29133, 678411, 11);
        }

        public static string Text29134()
        {
            return StringTable.Cache[29134] ?? StringTable.LoadString(29134, 678422, 20);
        }

        public static string Text29135()
        {
            return StringTable.Cache[29135] ?? StringTable.LoadString(29135, 678442, 20);
        }

        public static string Text29136()
        {
            return StringTable.Cache[29136] ?? StringTable.LoadString(29136, 678462, 26);
        }

        public static string Text29137()
        {
            return StringTable.Cache[29137] ?? StringTable.LoadString(29137, 678488, 16);
        }

        public static string Text29138()
        {
            return StringTable.Cache[29138] ?? StringTable.LoadString(29138, 678504, 21);
        }

        public static string Text29139()
        {
            // The third number 38 recurs at Text29144. Here 678525 + 38 = 678563, and there 678636
            // + 38 = 678674; each sum equals the following accessor's second number.
            return StringTable.Cache[29139] ?? StringTable.LoadString(29139, 678525, 38);
        }

        public static string Text29140()
        {
            return StringTable.Cache[29140] ?? StringTable.LoadString(29140, 678563, 20);
        }

        public static string Text29141()
        {
            return StringTable.Cache[29141] ?? StringTable.LoadString(29141, 678583, 17);
        }

        public static string Text29142()
        {
            return StringTable.Cache[29142] ?? StringTable.LoadString(29142, 678600, 22);
        }

        public static string Text29143()
        {
            return StringTable.Cache[29143] ?? StringTable.LoadString(29143, 678622, 14);
        }

        public static string Text29144()
        {
            return StringTable.Cache[29144] ?? StringTable.LoadString(29144, 678636, 38);
        }

        public static string Text29145()
        {
            return StringTable.Cache[29145] ?? StringTable.LoadString(29145, 678674, 12);
        }

        public static string Text29146()
        {
            return StringTable.Cache[29146] ?? StringTable.LoadString(29146, 678686, 18);
        }

        public static string Text29147()
        {
            // 678704 + 31 = 678735 carries the chain into Text29148.
            return StringTable.Cache[29147] ?? StringTable.LoadString(29147, 678704, 31);
        }

        public static string Text29148()
        {
            return StringTable.Cache[29148] ?? StringTable.LoadString(29148, 678735, 11);
        }

        public static string Text29149()
        {
            return StringTable.Cache[29149] ?? StringTable.LoadString(29149, 678746, 12);
        }

        public static string Text29150()
        {
            return StringTable.Cache[29150] ?? StringTable.LoadString(29150, 678758, 17);
        }

        public static string Text29151()
        {
            return StringTable.Cache[29151] ?? StringTable.LoadString(29151, 678775, 20);
        }

        public static string Text29152()
        {
            // 678795 + 49 = 678844 gives Text29153 its start; Text29121 also passes 49, at a
            // different second number.
            return StringTable.Cache[29152] ?? StringTable.LoadString(29152, 678795, 49);
        }

        public static string Text29153()
        {
            return StringTable.Cache[29153] ?? StringTable.LoadString(29153, 678844, 24);
        }

        public static string Text29154()
        {
            return StringTable.Cache[29154] ?? StringTable.LoadString(29154, 678868, 24);
        }

        public static string Text29155()
        {
            return StringTable.Cache[29155] ?? StringTable.LoadString(29155, 678892, 21);
        }

        public static string Text29156()
        {
            // Adds 57 to 678913, giving 678970 for Text29157, whose 39 then leads to 679009.
            return StringTable.Cache[29156] ?? StringTable.LoadString(29156, 678913, 57);
        }

        public static string Text29157()
        {
            return StringTable.Cache[29157] ?? StringTable.LoadString(29157, 678970, 39);
        }

        public static string Text29158()
        {
            return StringTable.Cache[29158] ?? StringTable.LoadString(29158, 679009, 54);
        }

        public static string Text29159()
        {
            // Two of the larger third numbers sit back to back: 679063 + 62 = 679125 here, then
            // 679125 + 72 = 679197 in Text29160.
            return StringTable.Cache[29159] ?? StringTable.LoadString(29159, 679063, 62);
        }

        public static string Text29160()
        {
            return StringTable.Cache[29160] ?? StringTable.LoadString(29160, 679125, 72);
        }

        public static string Text29161()
        {
            return StringTable.Cache[29161] ?? StringTable.LoadString(29161, 679197, 26);
        }

        public static string Text29162()
        {
            return StringTable.Cache[29162] ?? StringTable.LoadString(29162, 679223, 59);
        }

        public static string Text29163()
        {
            // Adds 24, as Text29153 and Text29154 also do: 679282 + 24 = 679306 for Text29164.
            return StringTable.Cache[29163] ?? StringTable.LoadString(29163, 679282, 24);
        }

        public static string Text29164()
        {
            return StringTable.Cache[29164] ?? StringTable.LoadString(29164, 679306, 34);
        }

        public static string Text29165()
        {
            return StringTable.Cache[29165] ?? StringTable.LoadString(29165, 679340, 33);
        }

        public static string Text29166()
        {
            return StringTable.Cache[29166] ?? StringTable.LoadString(29166, 679373, 15);
        }

        public static string Text29167()
        {
            return StringTable.Cache[29167] ?? StringTable.LoadString(29167, 679388, 40);
        }

        public static string Text29168()
        {
            return StringTable.Cache[29168] ?? StringTable.LoadString(29168, 679428, 16);
        }

        public static string Text29169()
        {
            return StringTable.Cache[29169] ?? StringTable.LoadString(29169, 679444, 56);
        }

        public static string Text29170()
        {
            // Text29170 and Text29171 both pass 35: 679500 + 35 = 679535, then 679535 + 35 =
            // 679570 for Text29172.
            return StringTable.Cache[29170] ?? StringTable.LoadString(29170, 679500, 35);
        }

        public static string Text29171()
        {
            return StringTable.Cache[29171] ?? StringTable.LoadString(29171, 679535, 35);
        }

        public static string Text29172()
        {
            return StringTable.Cache[29172] ?? StringTable.LoadString(29172, 679570, 32);
        }

        public static string Text29173()
        {
            // 679602 + 41 = 679643, the second number of Text29174.
            return StringTable.Cache[29173] ?? StringTable.LoadString(29173, 679602, 41);
        }

        public static string Text29174()
        {
            return StringTable.Cache[29174] ?? StringTable.LoadString(29174, 679643, 18);
        }

        public static string Text29175()
        {
            return StringTable.Cache[29175] ?? StringTable.LoadString(29175, 679661, 45);
        }

        public static string Text29176()
        {
            return StringTable.Cache[29176] ?? StringTable.LoadString(29176, 679706, 37);
        }

        public static string Text29177()
        {
            return StringTable.Cache[29177] ?? StringTable.LoadString(29177, 679743, 32);
        }

        public static string Text29178()
        {
            return StringTable.Cache[29178] ?? StringTable.LoadString(29178, 679775, 17);
        }

        public static string Text29179()
        {
            return StringTable.Cache[29179] ?? StringTable.LoadString(29179, 679792, 38);
        }

        public static string Text29180()
        {
            // 679830 + 29 = 679859, which is Text29181's second number.
            return StringTable.Cache[29180] ?? StringTable.LoadString(29180, 679830, 29);
        }

        public static string Text29181()
        {
            return StringTable.Cache[29181] ?? StringTable.LoadString(29181, 679859, 20);
        }

        public static string Text29182()
        {
            return StringTable.Cache[29182] ?? StringTable.LoadString(29182, 679879, 19);
        }

        public static string Text29183()
        {
            return StringTable.Cache[29183] ?? StringTable.LoadString(29183, 679898, 13);
        }

        public static string Text29184()
        {
            return StringTable.Cache[29184] ?? StringTable.LoadString(29184, 679911, 39);
        }

        public static string Text29185()
        {
            return StringTable.Cache[29185] ?? StringTable.LoadString(29185, 679950, 24);
        }

        public static string Text29186()
        {
            return StringTable.Cache[29186] ?? StringTable.LoadString(29186, 679974, 21);
        }

        public static string Text29187()
        {
            // 72 also appears at Text29160; here 679995 + 72 = 680067 sets Text29188's start.
            return StringTable.Cache[29187] ?? StringTable.LoadString(29187, 679995, 72);
        }

        public static string Text29188()
        {
            return StringTable.Cache[29188] ?? StringTable.LoadString(29188, 680067, 20);
        }

        public static string Text29189()
        {
            // 680087 + 84 = 680171; the same 84 recurs at Text29274.
            return StringTable.Cache[29189] ?? StringTable.LoadString(29189, 680087, 84);
        }

        public static string Text29190()
        {
            return StringTable.Cache[29190] ?? StringTable.LoadString(29190, 680171, 31);
        }

        public static string Text29191()
        {
            return StringTable.Cache[29191] ?? StringTable.LoadString(29191, 680202, 23);
        }

        public static string Text29192()
        {
            // Small steps of 12, 14 and 15 carry the chain from 680225 to 680266 across Text29192
            // to Text29194.
            return StringTable.Cache[29192] ?? StringTable.LoadString(29192, 680225, 12);
        }

        public static string Text29193()
        {
            return StringTable.Cache[29193] ?? StringTable.LoadString(29193, 680237, 14);
        }

        public static string Text29194()
        {
            return StringTable.Cache[29194] ?? StringTable.LoadString(29194, 680251, 15);
        }

        public static string Text29195()
        {
            return StringTable.Cache[29195] ?? StringTable.LoadString(29195, 680266, 18);
        }

        public static string Text29196()
        {
            return StringTable.Cache[29196] ?? StringTable.LoadString(29196, 680284, 23);
        }

        public static string Text29197()
        {
            return StringTable.Cache[29197] ?? StringTable.LoadString(29197, 680307, 32);
        }

        public static string Text29198()
        {
            return StringTable.Cache[29198] ?? StringTable.LoadString(29198, 680339, 19);
        }

        public static string Text29199()
        {
            return StringTable.Cache[29199] ?? StringTable.LoadString(29199, 680358, 20);
        }

        public static string Text29200()
        {
            // The literal 29200 is written in the method name, the Cache index and the first
            // LoadString argument. Nothing computes it, so all three must be edited together.
            // 680378 + 70 = 680448 leads to Text29201.
            return StringTable.Cache[29200] ?? StringTable.LoadString(29200, 680378, 70);
        }

        public static string Text29201()
        {
            return StringTable.Cache[29201] ?? StringTable.LoadString(29201, 680448, 47);
        }

        public static string Text29202()
        {
            return StringTable.Cache[29202] ?? StringTable.LoadString(29202, 680495, 36);
        }

        public static string Text29203()
        {
            // One of the smallest third numbers, 6: 680531 + 6 = 680537. Text29204 follows at once
            // with 85, the third largest after 105 and 86, ending at 680622.
            return StringTable.Cache[29203] ?? StringTable.LoadString(29203, 680531, 6);
        }

        public static string Text29204()
        {
            return StringTable.Cache[29204] ?? StringTable.LoadString(29204, 680537, 85);
        }

        public static string Text29205()
        {
            return StringTable.Cache[29205] ?? StringTable.LoadString(29205, 680622, 14);
        }

        public static string Text29206()
        {
            return StringTable.Cache[29206] ?? StringTable.LoadString(29206, 680636, 10);
        }

        public static string Text29207()
        {
            return StringTable.Cache[29207] ?? StringTable.LoadString(29207, 680646, 12);
        }

        public static string Text29208()
        {
            // 680658 + 47 = 680705; 47 also appears at Text29201.
            return StringTable.Cache[29208] ?? StringTable.LoadString(29208, 680658, 47);
        }

        public static string Text29209()
        {
            return StringTable.Cache[29209] ?? StringTable.LoadString(29209, 680705, 17);
        }

        public static string Text29210()
        {
            return StringTable.Cache[29210] ?? StringTable.LoadString(29210, 680722, 13);
        }

        public static string Text29211()
        {
            return StringTable.Cache[29211] ?? StringTable.LoadString(29211, 680735, 13);
        }

        public static string Text29212()
        {
            return StringTable.Cache[29212] ?? StringTable.LoadString(29212, 680748, 11);
        }

        public static string Text29213()
        {
            return StringTable.Cache[29213] ?? StringTable.LoadString(29213, 680759, 12);
        }

        public static string Text29214()
        {
            return StringTable.Cache[29214] ?? StringTable.LoadString(29214, 680771, 14);
        }

        public static string Text29215()
        {
            // Starts a run of small third numbers, 7, 9, 5, 8 and 10, from Text29215 to Text29219.
            // The run moves the second number from 680785 to 680824, a total of 39.
            return StringTable.Cache[29215] ?? StringTable.LoadString(29215, 680785, 7);
        }

        public static string Text29216()
        {
            return StringTable.Cache[29216] ?? StringTable.LoadString(29216, 680792, 9);
        }

        public static string Text29217()
        {
            // 5 is the smallest third number in the file: 680801 + 5 = 680806 for Text29218.
            return StringTable.Cache[29217] ?? StringTable.LoadString(29217, 680801, 5);
        }

        public static string Text29218()
        {
            return StringTable.Cache[29218] ?? StringTable.LoadString(29218, 680806, 8);
        }

        public static string Text29219()
        {
            return StringTable.Cache[29219] ?? StringTable.LoadString(29219, 680814, 10);
        }

        public static string Text29220()
        {
            return StringTable.Cache[29220] ?? StringTable.LoadString(29220, 680824, 21);
        }

        public static string Text29221()
        {
            return StringTable.Cache[29221] ?? StringTable.LoadString(29221, 680845, 20);
        }

        public static string Text29222()
        {
            return StringTable.Cache[29222] ?? StringTable.LoadString(29222, 680865, 26);
        }

        public static string Text29223()
        {
            // Text29222 and Text29223 both pass 26, taking the chain from 680865 through 680891 to
            // 680917.
            return StringTable.Cache[29223] ?? StringTable.LoadString(29223, 680891, 26);
        }

        public static string Text29224()
        {
            return StringTable.Cache[29224] ?? StringTable.LoadString(29224, 680917, 20);
        }

        public static string Text29225()
        {
            return StringTable.Cache[29225] ?? StringTable.LoadString(29225, 680937, 19);
        }

        public static string Text29226()
        {
            return StringTable.Cache[29226] ?? StringTable.LoadString(29226, 680956, 8);
        }

        public static string Text29227()
        {
            // 680964 + 27 = 680991; the same 27 closes the chain at Text29286.
            return StringTable.Cache[29227] ?? StringTable.LoadString(29227, 680964, 27);
        }

        public static string Text29228()
        {
            return StringTable.Cache[29228] ?? StringTable.LoadString(29228, 680991, 17);
        }

        public static string Text29229()
        {
            return StringTable.Cache[29229] ?? StringTable.LoadString(29229, 681008, 20);
        }

        public static string Text29230()
        {
            return StringTable.Cache[29230] ?? StringTable.LoadString(29230, 681028, 14);
        }

        public static string Text29231()
        {
            return StringTable.Cache[29231] ?? StringTable.LoadString(29231, 681042, 10);
        }

        public static string Text29232()
        {
            return StringTable.Cache[29232] ?? StringTable.LoadString(29232, 681052, 8);
        }

        public static string Text29233()
        {
            // Four near-equal steps follow, 13, 14, 14 and 14, moving from 681060 through 681073,
            // 681087 and 681101 to 681115 at Text29237.
            return StringTable.Cache[29233] ?? StringTable.LoadString(29233, 681060, 13);
        }

        public static string Text29234()
        {
            return StringTable.Cache[29234] ?? StringTable.LoadString(29234, 681073, 14);
        }

        public static string Text29235()
        {
            return StringTable.Cache[29235] ?? StringTable.LoadString(29235, 681087, 14);
        }

        public static string Text29236()
        {
            return StringTable.Cache[29236] ?? StringTable.LoadString(29236, 681101, 14);
        }

        public static string Text29237()
        {
            return StringTable.Cache[29237] ?? StringTable.LoadString(29237, 681115, 18);
        }

        public static string Text29238()
        {
            return StringTable.Cache[29238] ?? StringTable.LoadString(29238, 681133, 13);
        }

        public static string Text29239()
        {
            return StringTable.Cache[29239] ?? StringTable.LoadString(29239, 681146, 14);
        }

        public static string Text29240()
        {
            return StringTable.Cache[29240] ?? StringTable.LoadString(29240, 681160, 17);
        }

        public static string Text29241()
        {
            // 681177 + 40 = 681217, then Text29242 adds 39 to reach 681256.
            return StringTable.Cache[29241] ?? StringTable.LoadString(29241, 681177, 40);
        }

        public static string Text29242()
        {
            return StringTable.Cache[29242] ?? StringTable.LoadString(29242, 681217, 39);
        }

        public static string Text29243()
        {
            // 681256 + 74 = 681330. The short 8 and 6 of the next two accessors bring the chain to
            // 681344 at Text29246.
            return StringTable.Cache[29243] ?? StringTable.LoadString(29243, 681256, 74);
        }

        public static string Text29244()
        {
            return StringTable.Cache[29244] ?? StringTable.LoadString(29244, 681330, 8);
        }

        public static string Text29245()
        {
            return StringTable.Cache[29245] ?? StringTable.LoadString(29245, 681338, 6);
        }

        public static string Text29246()
        {
            return StringTable.Cache[29246] ?? StringTable.LoadString(29246, 681344, 20);
        }

        public static string Text29247()
        {
            return StringTable.Cache[29247] ?? StringTable.LoadString(29247, 681364, 23);
        }

        public static string Text29248()
        {
            return StringTable.Cache[29248] ?? StringTable.LoadString(29248, 681387, 20);
        }

        public static string Text29249()
        {
            // 681407 + 21 = 681428, the second number of Text29250.
            return StringTable.Cache[29249] ?? StringTable.LoadString(29249, 681407, 21);
        }

        public static string Text29250()
        {
            return StringTable.Cache[29250] ?? StringTable.LoadString(29250, 681428, 16);
        }

        public static string Text29251()
        {
            return StringTable.Cache[29251] ?? StringTable.LoadString(29251, 681444, 17);
        }

        public static string Text29252()
        {
            return StringTable.Cache[29252] ?? StringTable.LoadString(29252, 681461, 17);
        }

        public static string Text29253()
        {
            return StringTable.Cache[29253] ?? StringTable.LoadString(29253, 681478, 13);
        }

        public static string Text29254()
        {
            return StringTable.Cache[29254] ?? StringTable.LoadString(29254, 681491, 13);
        }

        public static string Text29255()
        {
            return StringTable.Cache[29255] ?? StringTable.LoadString(29255, 681504, 10);
        }

        public static string Text29256()
        {
            // 681514 + 22 = 681536, the second number of Text29257.
            return StringTable.Cache[29256] ?? StringTable.LoadString(29256, 681514, 22);
        }

        public static string Text29257()
        {
            return StringTable.Cache[29257] ?? StringTable.LoadString(29257, 681536, 13);
        }

        public static string Text29258()
        {
            return StringTable.Cache[29258] ?? StringTable.LoadString(29258, 681549, 10);
        }

        public static string Text29259()
        {
            // 681559 + 26 = 681585 for Text29260.
            return StringTable.Cache[29259] ?? StringTable.LoadString(29259, 681559, 26);
        }

        public static string Text29260()
        {
            return StringTable.Cache[29260] ?? StringTable.LoadString(29260, 681585, 17);
        }

        public static string Text29261()
        {
            return StringTable.Cache[29261] ?? StringTable.LoadString(29261, 681602, 11);
        }

        public static string Text29262()
        {
            return StringTable.Cache[29262] ?? StringTable.LoadString(29262, 681613, 23);
        }

        public static string Text29263()
        {
            // Consecutive 33 and 34: 681636 + 33 = 681669, then 681669 + 34 = 681703 at Text29265.
            return StringTable.Cache[29263] ?? StringTable.LoadString(29263, 681636, 33);
        }

        public static string Text29264()
        {
            return StringTable.Cache[29264] ?? StringTable.LoadString(29264, 681669, 34);
        }

        public static string Text29265()
        {
            return StringTable.Cache[29265] ?? StringTable.LoadString(29265, 681703, 20);
        }

        public static string Text29266()
        {
            return StringTable.Cache[29266] ?? StringTable.LoadString(29266, 681723, 38);
        }

        public static string Text29267()
        {
            // 681761 + 52 = 681813. Text29268 and Text29269 then both add 41, reaching 681854 and
            // 681895.
            return StringTable.Cache[29267] ?? StringTable.LoadString(29267, 681761, 52);
        }

        public static string Text29268()
        {
            return StringTable.Cache[29268] ?? StringTable.LoadString(29268, 681813, 41);
        }

        public static string Text29269()
        {
            return StringTable.Cache[29269] ?? StringTable.LoadString(29269, 681854, 41);
        }

        public static string Text29270()
        {
            return StringTable.Cache[29270] ?? StringTable.LoadString(29270, 681895, 31);
        }

        public static string Text29271()
        {
            // Steps of 20, 10 and 7 bring the chain from 681926 to 681963, where Text29274 starts.
            return StringTable.Cache[29271] ?? StringTable.LoadString(29271, 681926, 20);
        }

        public static string Text29272()
        {
            return StringTable.Cache[29272] ?? StringTable.LoadString(29272, 681946, 10);
        }

        public static string Text29273()
        {
            return StringTable.Cache[29273] ?? StringTable.LoadString(29273, 681956, 7);
        }

        public static string Text29274()
        {
            // Opens a stretch of long third numbers, 84, 49, 63, 45, 68, 48, 43, 51 and 86. They
            // sum to 537, so the chain moves from 681963 to 682500, Text29283's second number.
            return StringTable.Cache[29274] ?? StringTable.LoadString(29274, 681963, 84);
        }

        public static string Text29275()
        {
            return StringTable.Cache[29275] ?? StringTable.LoadString(29275, 682047, 49);
        }

        public static string Text29276()
        {
            return StringTable.Cache[29276] ?? StringTable.LoadString(29276, 682096, 63);
        }

        public static string Text29277()
        {
            return StringTable.Cache[29277] ?? StringTable.LoadString(29277, 682159, 45);
        }

        public static string Text29278()
        {
            // 682204 + 68 = 682272 for Text29279.
            return StringTable.Cache[29278] ?? StringTable.LoadString(29278, 682204, 68);
        }

        public static string Text29279()
        {
            return StringTable.Cache[29279] ?? StringTable.LoadString(29279, 682272, 48);
        }

        public static string Text29280()
        {
            return StringTable.Cache[29280] ?? StringTable.LoadString(29280, 682320, 43);
        }

        public static string Text29281()
        {
            return StringTable.Cache[29281] ?? StringTable.LoadString(29281, 682363, 51);
        }

        public static string Text29282()
        {
            // 86, the second largest third number, takes 682414 to 682500.
            return StringTable.Cache[29282] ?? StringTable.LoadString(29282, 682414, 86);
        }

        public static string Text29283()
        {
            return StringTable.Cache[29283] ?? StringTable.LoadString(29283, 682500, 29);
        }

        public static string Text29284()
        {
            return StringTable.Cache[29284] ?? StringTable.LoadString(29284, 682529, 16);
        }

        public static string Text29285()
        {
            return StringTable.Cache[29285] ?? StringTable.LoadString(29285, 682545, 19);
        }

        public static string Text29286()
        {
            // Last link: 682564 + 27 = 682591, with no accessor after it. From 677826 at Text29115
            // to 682591 the span is 4765, equal to the sum of all third numbers, because the chain
            // has no gaps or overlaps.
            return StringTable.Cache[29286] ?? StringTable.LoadString(29286, 682564, 27);
        }
        #endregion
    }
}
