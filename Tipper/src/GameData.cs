/*
 * Holds the player's saved progress and settings, and answers unlock and counting questions from a
 * fixed table of worlds. Save serialises the object to XML, stamps it with a SHA-1 hex digest of
 * that XML and writes the same bytes to two files. Load tries each copy in turn, rejecting wrong
 * versions and mismatched digests, and falls back to defaults. Per-stage results live in one flat
 * array indexed by world times Settings.MaxStagesPerWorld plus stage. GameState keeps the loaded
 * instance in a static field that other code, including IsWorldAvailable, reads, so LoadGameData
 * must run before Current is used.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Audio;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Input;
using Sce.PlayStation.Core.Environment;
using System.Collections.Generic;
using PSSCommon;

namespace Tipper
{
	public class GameData
	{
		/// <summary>
		/// LoadInternal rejects any file whose Version differs from this, so raising it makes
		/// existing saves load as defaults.
		/// </summary>
		public const int SaveDataVersion = 2;
		
		public bool ShownStarsWarning = false;
		public bool ShownTimedWarning = false;
		public bool SkipSplashScreens = false;
		public bool AllLevelsUnlocked = false;
		public bool SeenEnding = false;
		public bool SeenPerfectEnding = false;
		/// <summary>
		/// Bit mask of unlocked packs, tested against each world's dlc_pack; with pack 1 unlocked
		/// the value is 1 and worlds 3 to 8 open.
		/// </summary>
		public int DLC_Unlocked = 0;
	
		
		public enum MedalType
		{
			None = 0,
			Bronze,
			Silver,
			Gold
		}
		
		/// <summary>
		/// Flag values; FlickOrTap is the Flick and TapBall bits together, value 3.
		/// </summary>
		public enum TipControlType
		{
			Flick = 0x1,
			TapBall = 0x2,
			Button = 0x4,
			FlickOrTap = 0x1|0x2
		}
		
		private struct WorldData
		{
			public string name;
			public string user_name;
			public int dlc_pack;
			public int num_core_stages;
			public int num_bonus_stages;
			public GameScene.GameType type;
			
			/// <summary>
			/// The first argument is the user-facing string and the second the theme name, the
			/// reverse of the field order.
			/// </summary>
			public WorldData(string u, string w, int dlc, int count, int bonus, GameScene.GameType _type = GameScene.GameType.Normal)
			{
				name = w;
				user_name = u;
				dlc_pack = dlc;
				num_core_stages = count;
				num_bonus_stages = bonus;
				type = _type;
			}
		}
		
		/// <summary>
		/// The array position is the world index. Seven normal worlds come first, then two
		/// special-mode entries that reuse the Space and Ice themes and have no bonus stages;
		/// worlds 0 to 2 need no pack.
		/// </summary>
		private static WorldData[] Themes = new WorldData[]{
			
			new WorldData("%WORLD_NAME_JUNGLE%", "Jungle", 0, 10, 5),
			new WorldData("%WORLD_NAME_NEON%", "Neon", 0, 10, 5),
			new WorldData("%WORLD_NAME_UNDERWATER%", "Underwater", 0, 10, 5),
			new WorldData("%WORLD_NAME_SPACE%", "Space", 1, 10, 5),
			new WorldData("%WORLD_NAME_WHITE%", "WhiteRoom", 1, 10, 5),
			new WorldData("%WORLD_NAME_ICE%", "Ice", 1, 10, 5),
			new WorldData("%WORLD_NAME_GARDEN%", "Garden", 1, 10, 5),
			
			new WorldData("%MAINMENU_STARS%", "Space", 1, 10, 0, GameScene.GameType.Stars),
			new WorldData("%MAINMENU_SPEED%", "Ice", 1, 10, 0, GameScene.GameType.Timed)
		};
		
		public int Version = SaveDataVersion;
		public string Hash = "";
		
		public class StageData
		{
			public MedalType Medal;
			public bool PerfectAwarded;
			
			public int BestMoveCount;
			public int BestTime;
		}
		
		/// <summary>
		/// The constructor fills only the first Themes.Length*Settings.MaxStagesPerWorld slots; if
		/// that product exceeded 180 it would throw.
		/// </summary>
		public StageData[] Stage = new StageData[180];
		
		public int EffectVolume = 80;
		public int MusicVolume = 80;
		
		public string language = "";
		
		public List<string> ViewedTutorials = new List<string>();
		
		public TipControlType TipControlMode = TipControlType.FlickOrTap;
		
		public GameData()
		{
			for(int x=0; x<Themes.Length*Settings.MaxStagesPerWorld; x++)
				Stage[x] = new StageData();
		}
		
		public string CalculateHash()
		{
			// The stored hash is blanked before serialising so the digest never covers itself,
			// then restored so calling this leaves the object unchanged.
			string old_hash = Hash;
			Hash = "";
			
			StringBuilder sb = new StringBuilder();
			XmlSerializer serializer = new XmlSerializer(typeof(GameData));
			using (MemoryStream stream = new MemoryStream())
			using (TextWriter textWriter = new StreamWriter(stream))
			{
				serializer.Serialize(textWriter, this);
				// Closing the writer flushes it into the stream before ToArray; without it the
				// bytes would be incomplete.
				textWriter.Close();

				byte[] bytes = stream.ToArray();
				
				System.Security.Cryptography.SHA1Managed sha1 = new System.Security.Cryptography.SHA1Managed();
				byte[] hash = sha1.ComputeHash(bytes);
				// SHA-1 yields 20 bytes, so the result is 40 lowercase hex characters.
				foreach(byte b in hash)
					sb.Append(b.ToString("x2"));
			}
			Hash = old_hash;
			return sb.ToString();
		}
		
		/// <summary>
		/// Because CalculateHash blanks Hash first, LoadInternal recomputing on the loaded copy
		/// reproduces exactly the digest stored here.
		/// </summary>
		public void Save(string filename)
		{
			// Hash must be set before serialising so both written copies carry it.
			Hash = CalculateHash();

			XmlSerializer serializer = new XmlSerializer(typeof(GameData));
			using (MemoryStream stream = new MemoryStream())
			using (TextWriter textWriter = new StreamWriter(stream))
			{
				serializer.Serialize(textWriter, this);
				textWriter.Close();

				byte[] bytes = stream.ToArray();
				// Identical data goes to two files so Load can fall back to the second when the
				// first is missing or fails checks.
				File.WriteAllBytes(filename+"1", bytes);
				File.WriteAllBytes(filename+"2", bytes);
			}
			
			System.Console.WriteLine("Save data saved to "+filename);
		}
		
		/// <summary>
		/// The first copy wins when it passes all checks; this never returns null, so callers
		/// always get an instance.
		/// </summary>
		public static GameData Load(string filename)
		{
			GameData file = LoadInternal(filename+"1");
			if(file != null)
				return file;
			
			file = LoadInternal(filename+"2");
			if(file != null)
				return file;
			
			System.Console.WriteLine("All save game files "+filename+" not found or corrupt - loading defaults");
			return new GameData();
		}
		
		
		/// <summary>
		/// Returns null for a missing file, a wrong version, a hash mismatch or any exception while
		/// reading, and Load treats all of these alike.
		/// </summary>
		private static GameData LoadInternal(string filename)
		{
			if(File.Exists(filename)==false)
			{
				System.Console.WriteLine("Save file "+filename+" not found");
				return null;
			}
			
			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(GameData));
				using(TextReader reader = new StreamReader(filename))
				{
					GameData file =(GameData) serializer.Deserialize(reader);
					reader.Close();
						
					// The version is checked before the hash, so an old-version file is rejected
					// without hashing.
					if(file.Version != SaveDataVersion)
					{
						Console.WriteLine("Save file "+filename+" is invalid version");
						return null;
					}
					// An empty Hash skips the integrity check, so a file with no hash is accepted.
					if(file.Hash.Length > 0
					&& file.Hash != file.CalculateHash())
					{
						Console.WriteLine("Save file "+filename+" has invalid hash");
						return null;
					}
					
					System.Console.WriteLine("Save data loaded from "+filename);
					
					return file;
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("Exception "+e+" reading save file");
				return null;
			}
		}
		
		/// <summary>
		/// World 1, stage 3 maps to slot MaxStagesPerWorld+3. An invalid ID such as world 0, stage
		/// 15 (beyond 10 core plus 5 bonus) returns null, so callers that read .Medal directly rely
		/// on passing valid IDs.
		/// </summary>
		public StageData GetStageData(StageID stage_index)
		{
			if(IsStageIDValid(stage_index))
				return Stage[stage_index.world_index * Settings.MaxStagesPerWorld + stage_index.stage_index];
			else
				return null;
		}
		
		/// <summary>
		/// Returns the first matching world: Normal gives 0, Stars 7 and Timed 8; an unmatched type
		/// also gives 0.
		/// </summary>
		public static int GetWorldIndexForLevelType(GameScene.GameType type)
		{
			for(int x=0; x<Themes.Length; x++)
				if(Themes[x].type == type)
					return x;
			
			return 0;
		}
		
		public static int GetWorldIndexFromStageIndex(int stage)
		{
			// Uses 15 stages per world, unlike the 20-slot stride of Stage, so these two indexings
			// do not agree.
			int w = stage / 15;
			
			// A little safe guard to prevent out of range world indexes.
			w = Math.Max(0, Math.Min(w, Themes.Length-1));
			
			return w;
		}
		
		/// <summary>
		/// Within a world, core stages are numbered first and bonus stages follow, so in world 0
		/// indices 0 to 9 are core and 10 to 14 bonus.
		/// </summary>
		public struct StageID
		{
			public int world_index;
			public int stage_index;
			
			public StageID(int w, int s)
			{
				world_index = w;
				stage_index = s;
			}
		}
		
		/// <summary>
		/// world_index must be in range here and in the next few stage helpers; an out-of-range
		/// value throws IndexOutOfRangeException.
		/// </summary>
		public static string GetThemeForStage(StageID stage)
		{
			return Themes[stage.world_index].name;
		}
		public static string GetThemeUserFacingNameForStage(StageID stage)
		{
			return Themes[stage.world_index].user_name;
		}
		
		public static int GetDLCPackIndexForWorld(int world)
		{
			if(world < 0 || world >= Themes.Length)
				return 0;
			return Themes[world].dlc_pack;
		}
		
		public static string GetThemeForWorld(int world)
		{
			if(world < 0 || world >= Themes.Length)
				return "InvalidWorld";
			return Themes[world].name;
		}
		public static string GetThemeUserFacingNameForWorld(int world)
		{
			if(world < 0 || world >= Themes.Length)
				return "InvalidWorld";
			return Themes[world].user_name;
		}
		
		public static bool IsStageCore(StageID stage)
		{
			return(stage.stage_index < Themes[stage.world_index].num_core_stages);
		}
		
		public static GameScene.GameType GetStageType(StageID stage)
		{
			return Themes[stage.world_index].type;
		}
		
		public static bool IsStageIDValid(StageID stage)
		{
			if(stage.world_index < 0 || stage.world_index >= Themes.Length)
				return false;
			
			if(stage.stage_index < 0 || stage.stage_index >= Themes[stage.world_index].num_core_stages + Themes[stage.world_index].num_bonus_stages)
				return false;
			
			return true;
		}
		
		/// <summary>
		/// Bonus stages are renumbered from zero: world 0, stage 12 gives "World01_Bonus03.tsd",
		/// and world 2, stage 0 gives "World03_Core01.tsd".
		/// </summary>
		public static string GetStageFilename(StageID stage)
		{
			string type_string = IsStageCore(stage) ? "Core" : "Bonus";
			
			int stage_index = stage.stage_index;
			if(IsStageCore(stage) == false)
				stage_index -= Themes[stage.world_index].num_core_stages;
			
			return "/Application/Assets/Stages/World"+(stage.world_index+1).ToString("d2")+"_"+type_string+(stage_index+1).ToString("d2")+".tsd";
		}
		
		/// <summary>
		/// Checks run in order: range, the first world, pack lock, the pack shortcut, the global
		/// unlock, special game types, then a medal on every core stage of the previous world, so
		/// world 1 needs medals on all ten core stages of world 0.
		/// </summary>
		public bool IsWorldAvailable(int world)
		{
			if(world < 0 || world >= Themes.Length)
				return false;
			
			if(world == 0)
				return true;
			
			if(IsWorldDLCLocked(world))
				return false;
			
			// Unlocked pack worlds are open at once, except worlds 4 and 6, which still need the
			// previous world's core medals.
			if(Themes[world].dlc_pack > 0 && world > 0 && world != 4 && world != 6)
				return true;
			
			if(AllLevelsUnlocked)
				return true;
			
			if(Themes[world].type != GameScene.GameType.Normal)
				return true;
			
			int prev_world = world-1;
			for(int x=0; x<Themes[prev_world].num_core_stages; x++)
			{
				// Reads GameState.Current rather than this instance, so on any other GameData the
				// unlock follows the global save.
				if(GameState.Current.GetStageData(new StageID(prev_world, x)).Medal == MedalType.None)
					return false;
			}
			
			return true;
		}
		
		public bool IsStageAvailable(StageID stage)
		{
			if(IsStageIDValid(stage) == false)
				return false;
			
			if(IsWorldAvailable(stage.world_index) == false)
				return false;
			
			if(AllLevelsUnlocked)
				return true;
			
			// A core stage opens once the core stage before it has any medal; the first is always
			// open.
			if(IsStageCore(stage))
			{
				if(stage.stage_index == 0)
					return true;
				
				return (GetStageData(new StageID(stage.world_index, stage.stage_index-1)).Medal != MedalType.None);
			}
			else
			{
				int i = stage.stage_index - Themes[stage.world_index].num_core_stages;
				// Each bonus stage needs two more golds: bonus 0 needs 2, bonus 4 needs 10 of the
				// world's core stages.
				return (GetGoldMedalCountForWorld(stage.world_index) >= i*2+2);
			}
		}
		
		/// <summary>
		/// Counts core stages only, at Gold or above; world_index must be valid since the stage
		/// data is read without a null check.
		/// </summary>
		public int GetGoldMedalCountForWorld(int world_index)
		{
			int curr_medal = 0;
			for(int x=0; x<Themes[world_index].num_core_stages; x++)
			{
				GameData.StageID id = new GameData.StageID(world_index, x);
				if(GetStageData(id).Medal >= MedalType.Gold)
					curr_medal++;
			}
			
			return curr_medal;
		}
		
		public bool IsWorldDLCLocked(int world)
		{
			if(world < 0 || world >= Themes.Length)
				return false;
			
			// dlc_pack is tested as a bit mask against DLC_Unlocked; 0 means the world is part of
			// the base game.
			return Themes[world].dlc_pack>0 && (Themes[world].dlc_pack & DLC_Unlocked) == 0;
		}
		
		/// <summary>
		/// world must be in range, as Themes is indexed without a check.
		/// </summary>
		public void UnlockDLC(int world)
		{
			if(Themes[world].dlc_pack > 0)
				DLC_Unlocked |= Themes[world].dlc_pack;
			
			// Endings are marked unseen so they can play again now that more worlds are available.
			SeenEnding = false;
			SeenPerfectEnding = false;
		}
		
		
		/// <summary>
		/// Counts any medal on core stages of worlds that are not pack-locked, including the two
		/// special-mode entries; GetMaxCoreMedalCount skips the same worlds, giving 30 without pack
		/// 1 and 90 with it.
		/// </summary>
		public int GetCoreMedalCount()
		{
			int total = 0;
			
			for(int x=0; x<Themes.Length; x++) {
				if(IsWorldDLCLocked(x))
					continue;
				
				for(int y=0; y<Themes[x].num_core_stages; y++)
				{
					GameData.StageData data = GetStageData(new GameData.StageID(x, y));
					if(data == null)
						continue;
					else if(data.Medal != GameData.MedalType.None)
						total += 1;
				}
			}
			
			return total;
		}
		
		public int GetMaxCoreMedalCount()
		{
			int total = 0;
			
			for(int x=0; x<Themes.Length; x++) {
				if(IsWorldDLCLocked(x))
					continue;
				
				total += Themes[x].num_core_stages;
			}
			
			return total;
		}
		
		/// <summary>
		/// Unlike the core count, this includes bonus stages; the matching maximum is 45 without
		/// pack 1 and 125 with it.
		/// </summary>
		public int GetGoldMedalCount()
		{
			int total = 0;
			
			for(int x=0; x<Themes.Length; x++) {
				if(IsWorldDLCLocked(x))
					continue;
				
				for(int y=0; y<(Themes[x].num_core_stages+Themes[x].num_bonus_stages); y++)
				{
					GameData.StageData data = GetStageData(new GameData.StageID(x, y));
					if(data != null && data.Medal == GameData.MedalType.Gold)
						total += 1;
				}
			}
			
			return total;
		}
		
		public int GetMaxGoldMedalCount()
		{
			int total = 0;
			
			for(int x=0; x<Themes.Length; x++) {
				if(IsWorldDLCLocked(x))
					continue;
				
				total += Themes[x].num_core_stages;
				total += Themes[x].num_bonus_stages;
			}
			
			return total;
		}
		
		public void UnlockAllLevels()
		{
			AllLevelsUnlocked = true;
			// Sets both pack bits 1 and 2.
			DLC_Unlocked = 1|2;
		}
	}
	
	public class GameState
	{
		public static GameData Current;
		
		public static void LoadGameData()
		{
			// Load never returns null, so Current is always set after this returns.
			Current = GameData.Load("/Documents/Tipper.gamedata");
			
			// Volumes are stored as 0 to 100 and scaled to 0 to 1, so the default 80 becomes 0.8.
			AudioManager.EffectVolume = (float)Current.EffectVolume / 100.0f;
			AudioManager.BGMVolume = (float)Current.MusicVolume / 100.0f;
		}
		
		public static void SaveGameData()
		{
			// Writes the two copies Tipper.gamedata1 and Tipper.gamedata2 that LoadGameData reads
			// back.
			Current.Save("/Documents/Tipper.gamedata");
		}
	}
}
