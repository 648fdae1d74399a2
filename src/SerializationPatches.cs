/*
 * Harmony postfixes on building-parameter copy, serialize, deserialize, preview, paste and entity
 * creation carry the multiplier trailer through each step. They run at Priority.Last, so they see
 * the results of other patches.
 */
using System;
using HarmonyLib;
namespace QuavaVex.HoneyIShrunkTheFactory {
 /// <summary>
 /// Capture runs only when the game copied the object successfully.
 /// </summary>
 [HarmonyPatch(typeof(BuildingParameters),"CopyFromFactoryObject")] internal static class CaptureMultiplier { [HarmonyPriority(Priority.Last)][HarmonyPostfix] internal static void Postfix(ref BuildingParameters __instance,int objectId,PlanetFactory factory,bool __result){ if(__result && !ReferenceEquals(Plugin.Instance,null)) BlueprintSettings.Capture(Plugin.Instance.Engine,ref __instance,objectId,factory); } }
 /// <summary>
 /// The prefix clones the tag source before the game serializes. The postfix copies the game's
 /// output, restores any pre-tag ints the game dropped, stamps the tag, and puts the original array
 /// back if the instance lost its trailer.
 /// </summary>
 [HarmonyPatch(typeof(BuildingParameters),"ToParamsArray")] internal static class SerializeMultiplier { [HarmonyPrefix] internal static void Prefix(ref BuildingParameters __instance,out MultiplierTag __state){ if(BlueprintSettings.Read(__instance.parameters,out __state))__state.Source=(int[])__state.Source.Clone(); } [HarmonyPostfix][HarmonyPriority(Priority.Last)] internal static void Postfix(ref BuildingParameters __instance,ref int[] _parameters,ref int _paramCount,MultiplierTag __state){ if(__state==null)return; int target=Math.Max(_paramCount,__state.Length); int[] buffer=new int[target]; if(_paramCount>0 && _parameters!=null) Array.Copy(_parameters,buffer,Math.Min(_paramCount,_parameters.Length)); if(__state.Length>_paramCount)Array.Copy(__state.Source,_paramCount,buffer,_paramCount,__state.Length-_paramCount); _parameters=BlueprintSettings.Stamp(buffer,target,__state.Kind,__state.Proto,__state.Value,__state.DoubleBaseBuffer); _paramCount=_parameters.Length; MultiplierTag ignored; if(!BlueprintSettings.Read(__instance.parameters,out ignored))__instance.parameters=__state.Source; } }
 /// <summary>
 /// Deserialized parameters carrying a valid tag are cloned onto the instance whole, trailer
 /// included.
 /// </summary>
 [HarmonyPatch(typeof(BuildingParameters),"FromParamsArray")] internal static class DeserializeMultiplier { [HarmonyPostfix][HarmonyPriority(Priority.Last)] internal static void Postfix(ref BuildingParameters __instance,int[] _parameters){ MultiplierTag tag; if(BlueprintSettings.Read(_parameters,out tag))__instance.parameters=(int[])_parameters.Clone(); } }
 [HarmonyPatch(typeof(BuildingParameters),"CopyFromBuildPreview")] internal static class PreviewMultiplier { [HarmonyPostfix][HarmonyPriority(Priority.Last)] static void Postfix(ref BuildingParameters __instance,BuildPreview bp){ MultiplierTag tag; if(bp!=null&&BlueprintSettings.Read(bp.parameters,out tag))__instance.parameters=(int[])bp.parameters.Clone(); } }
 /// <summary>
 /// Only a paste the game refused is reconsidered, using the stricter non-native Compatible test.
 /// </summary>
 [HarmonyPatch(typeof(BuildingParameters),"CanPasteToFactoryObject")] internal static class AllowMultiplierPaste { [HarmonyPriority(Priority.Last)][HarmonyPostfix] internal static void Postfix(ref BuildingParameters __instance,int objectId,PlanetFactory factory,ref bool __result){ MultiplierTag tag; if(!__result && BlueprintSettings.Read(__instance.parameters,out tag))__result=BlueprintSettings.Compatible(ref __instance,tag,objectId,factory,false); } }
 /// <summary>
 /// The paste is reported successful if either the game or the tag paste succeeded.
 /// </summary>
 [HarmonyPatch(typeof(BuildingParameters),"PasteToFactoryObject")] internal static class PasteMultiplier { [HarmonyPostfix][HarmonyPriority(Priority.Last)] internal static void Postfix(ref BuildingParameters __instance,int objectId,PlanetFactory factory,ref bool __result){ if(!ReferenceEquals(Plugin.Instance,null) && BlueprintSettings.Paste(Plugin.Instance.Engine,ref __instance,objectId,factory,__result))__result=true; } }
 [HarmonyPatch(typeof(BuildingParameters),"ApplyPrebuildParametersToEntity")] internal static class FinishMultiplierBuild { [HarmonyPostfix][HarmonyPriority(Priority.Last)] internal static void Postfix(int entityId,int[] parameters,PlanetFactory factory){ if(!ReferenceEquals(Plugin.Instance,null))BlueprintSettings.ApplyBuilt(Plugin.Instance.Engine,entityId,parameters,factory); } }
 /// <summary>
 /// __result is the new entity id from AddEntityDataWithComponents, used to give buildings from
 /// prebuilds a default record.
 /// </summary>
 [HarmonyPatch(typeof(PlanetFactory),"AddEntityDataWithComponents",new Type[]{typeof(EntityData),typeof(int)})] internal static class FinishNewBuilding { [HarmonyPriority(Priority.Last)][HarmonyPostfix] static void Postfix(PlanetFactory __instance,int prebuildId,int __result){ var p=Plugin.Instance; if(!ReferenceEquals(p,null))BlueprintSettings.ApplyNewBuildingDefaults(p.Engine,__instance,prebuildId,__result); } }
}
