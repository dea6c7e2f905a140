/*
 * Builds a fixed record of this assembly's script file path and type names. Get fills a
 * MonoScriptData with a path table, a table of namespace|type names and their counts, and returns
 * it. Warning CS0219 (a variable assigned but never used) is turned off for the whole file.
 */
#pragma warning disable 219

/// <summary>
/// These attributes hide the class from editor completion lists and tag it as output of the
/// generator named in GeneratedCode.
/// </summary>
[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
[global::System.CodeDom.Compiler.GeneratedCode("Unity.MonoScriptGenerator.MonoScriptInfoGenerator", null)]
class UnitySourceGeneratedAssemblyMonoScriptTypes_v1
{
	/// <summary>
	/// AggressiveInlining asks the JIT to inline Get at its call sites. Each call builds a new
	/// struct and new arrays, so callers never share array instances.
	/// </summary>
	[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
	static MonoScriptData Get()
	{
		var data = new MonoScriptData();
		// The 52 bytes are eight header bytes followed by a 44-character path. Bytes 4 to 7, read
		// big-endian as 0,0,0,44, give 44, which matches the characters stored at indices 8
		// through 51.
		data.FilePathsData = new byte[52];
		data.FilePathsData[0] = 0; // 0
		data.FilePathsData[1] = 0; // 0
		data.FilePathsData[2] = 0; // 0
		data.FilePathsData[3] = 2; // 2
		data.FilePathsData[4] = 0; // 0
		data.FilePathsData[5] = 0; // 0
		data.FilePathsData[6] = 0; // 0
		data.FilePathsData[7] = 44; // 44
		// The path uses backslash separators and stores one ASCII byte per character.
		data.FilePathsData[8] = 92; // '\'
		data.FilePathsData[9] = 65; // 'A'
		data.FilePathsData[10] = 115; // 's'
		data.FilePathsData[11] = 115; // 's'
		data.FilePathsData[12] = 101; // 'e'
		data.FilePathsData[13] = 116; // 't'
		data.FilePathsData[14] = 115; // 's'
		data.FilePathsData[15] = 92; // '\'
		data.FilePathsData[16] = 83; // 'S'
		data.FilePathsData[17] = 104; // 'h'
		data.FilePathsData[18] = 97; // 'a'
		data.FilePathsData[19] = 50; // '2'
		data.FilePathsData[20] = 53; // '5'
		data.FilePathsData[21] = 54; // '6'
		data.FilePathsData[22] = 97; // 'a'
		data.FilePathsData[23] = 77; // 'M'
		data.FilePathsData[24] = 97; // 'a'
		data.FilePathsData[25] = 110; // 'n'
		data.FilePathsData[26] = 97; // 'a'
		data.FilePathsData[27] = 103; // 'g'
		data.FilePathsData[28] = 101; // 'e'
		data.FilePathsData[29] = 100; // 'd'
		data.FilePathsData[30] = 92; // '\'
		data.FilePathsData[31] = 112; // 'p'
		data.FilePathsData[32] = 107; // 'k'
		data.FilePathsData[33] = 103; // 'g'
		data.FilePathsData[34] = 92; // '\'
		data.FilePathsData[35] = 83; // 'S'
		data.FilePathsData[36] = 104; // 'h'
		data.FilePathsData[37] = 97; // 'a'
		data.FilePathsData[38] = 50; // '2'
		data.FilePathsData[39] = 53; // '5'
		data.FilePathsData[40] = 54; // '6'
		data.FilePathsData[41] = 97; // 'a'
		data.FilePathsData[42] = 77; // 'M'
		data.FilePathsData[43] = 97; // 'a'
		data.FilePathsData[44] = 110; // 'n'
		data.FilePathsData[45] = 97; // 'a'
		data.FilePathsData[46] = 103; // 'g'
		data.FilePathsData[47] = 101; // 'e'
		data.FilePathsData[48] = 100; // 'd'
		data.FilePathsData[49] = 46; // '.'
		data.FilePathsData[50] = 99; // 'c'
		data.FilePathsData[51] = 115; // 's'
		// The 57 bytes hold two entries, each five bytes followed by a name. The byte just before
		// each name equals its length: 23 for ModestTree|Sha256Native at indices 5 to 27, and 24
		// for ModestTree|Sha256Context at indices 33 to 56.
		data.TypesData = new byte[57];
		data.TypesData[0] = 0; // 0
		data.TypesData[1] = 0; // 0
		data.TypesData[2] = 0; // 0
		data.TypesData[3] = 0; // 0
		data.TypesData[4] = 23; // 23
		data.TypesData[5] = 77; // 'M'
		data.TypesData[6] = 111; // 'o'
		data.TypesData[7] = 100; // 'd'
		data.TypesData[8] = 101; // 'e'
		data.TypesData[9] = 115; // 's'
		data.TypesData[10] = 116; // 't'
		data.TypesData[11] = 84; // 'T'
		data.TypesData[12] = 114; // 'r'
		data.TypesData[13] = 101; // 'e'
		data.TypesData[14] = 101; // 'e'
		// A vertical bar separates the namespace from the type name.
		data.TypesData[15] = 124; // '|'
		data.TypesData[16] = 83; // 'S'
		data.TypesData[17] = 104; // 'h'
		data.TypesData[18] = 97; // 'a'
		data.TypesData[19] = 50; // '2'
		data.TypesData[20] = 53; // '5'
		data.TypesData[21] = 54; // '6'
		data.TypesData[22] = 78; // 'N'
		data.TypesData[23] = 97; // 'a'
		data.TypesData[24] = 116; // 't'
		data.TypesData[25] = 105; // 'i'
		data.TypesData[26] = 118; // 'v'
		data.TypesData[27] = 101; // 'e'
		// The second entry starts here with the same four zero bytes that open the first.
		data.TypesData[28] = 0; // 0
		data.TypesData[29] = 0; // 0
		data.TypesData[30] = 0; // 0
		data.TypesData[31] = 0; // 0
		data.TypesData[32] = 24; // 24
		data.TypesData[33] = 77; // 'M'
		data.TypesData[34] = 111; // 'o'
		data.TypesData[35] = 100; // 'd'
		data.TypesData[36] = 101; // 'e'
		data.TypesData[37] = 115; // 's'
		data.TypesData[38] = 116; // 't'
		data.TypesData[39] = 84; // 'T'
		data.TypesData[40] = 114; // 'r'
		data.TypesData[41] = 101; // 'e'
		data.TypesData[42] = 101; // 'e'
		data.TypesData[43] = 124; // '|'
		data.TypesData[44] = 83; // 'S'
		data.TypesData[45] = 104; // 'h'
		data.TypesData[46] = 97; // 'a'
		data.TypesData[47] = 50; // '2'
		data.TypesData[48] = 53; // '5'
		data.TypesData[49] = 54; // '6'
		data.TypesData[50] = 67; // 'C'
		data.TypesData[51] = 111; // 'o'
		data.TypesData[52] = 110; // 'n'
		data.TypesData[53] = 116; // 't'
		data.TypesData[54] = 101; // 'e'
		data.TypesData[55] = 120; // 'x'
		data.TypesData[56] = 116; // 't'
		// These counts match the tables: one path in FilePathsData and two names in TypesData.
		// Changing a table means changing its count too.
		data.TotalFiles = 1;
		data.TotalTypes = 2;
		// Set to false, so the record does not mark these types as editor-only.
		data.IsEditorOnly = false;
		return data;
	}
	/// <summary>
	/// Plain value holder returned by Get. The byte arrays carry the encoded path and names, and
	/// the other fields carry the counts and the flag.
	/// </summary>
	struct MonoScriptData
	{
		public byte[] FilePathsData;
		public byte[] TypesData;
		public int TotalTypes;
		public int TotalFiles;
		public bool IsEditorOnly;
	}
}
