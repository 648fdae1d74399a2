/*
 * Runs the batched behaviour of fractionators, assemblers and labs through Harmony patches, and
 * copies the game's own UI visuals onto panel controls. For a fractionator whose engine state is
 * active above 1, the update prefix runs Fractionation.Process for the whole batch and zeroes the
 * product cap, and the finalizer restores the cap and recomputes the working flag. Power binding
 * state lives in FractionPowerBindings and engine state in Plugin.Instance.Engine. Removal
 * prefixes drop both before the game clears a machine's pool entry. Assembler and lab patches wrap
 * each update in a RecipeOutput Begin/End pair, and their input-buffer postfixes keep requesting
 * ingredients up to a larger stock.
 */
using System;

namespace QuavaVex.HoneyIShrunkTheFactory
{
 internal static class Fractionation
 {
 /// <summary>
 /// Replaceable source for the cargo cap per batch unit; Process falls back to 30 when it returns
 /// NaN, infinity or anything below 1.
 /// </summary>
 internal static Func<double> CargoLimit=()=>30.0;

 /// <summary>
 /// Advances one fractionator by n batched units in a single call, consuming input fluid, rolling
 /// product yield and adding produced counts to both registers. Any invalid power, count, increment
 /// or id leaves the machine untouched.
 /// </summary>
 internal static void Process(ref FractionatorComponent machine,int n,float power,int[] products,int[] consumption)
 {
 if(power<0.1f||float.IsNaN(power)||float.IsInfinity(power)||machine.fluidInputCount<=0||machine.fluidInputInc<0||
 machine.fluidOutputInc<0||machine.fluidId<=0||machine.productId<=0)return
;
 if(machine.productId>=products.Length||machine.fluidId>=consumption.Length)return
;
 // count is the free room in the fuller of the two output buffers, which caps how many items this
 // pass may process.
 var count=Math.Min(machine.productOutputMax-machine.productOutputCount,machine.fluidOutputMax-
machine.fluidOutputCount);
 if(count<=0){machine.fractionSuccess=false;return;}
 var cargo=machine.fluidInputCargoCount;if(double.IsNaN(cargo)||double.IsInfinity(cargo)||cargo<0)
return
;
 // Average items per cargo unit, for example 12 items over 3 cargo gives 4; with no measurable
 // cargo it assumes 4.
 var itemsPerCargo=cargo>0.0001?machine.fluidInputCount/cargo:4.0;
 var cargoLimit=CargoLimit();if(double.IsNaN(cargoLimit)||double.IsInfinity(cargoLimit)||cargoLimit<1.0)
cargoLimit=30;
 // Example with power 1, n 2, cargo 3 and 4 items per cargo: 166.67*3*4+1.5 gives about 2001.5
 // progress, where every 10000 progress processes one item.
 var gain=power*(1000.0/6.0)*Math.Min(cargo,cargoLimit*n)*itemsPerCargo+0.75*n;
 if(cargo<=0.0001)
{
gain=power*(1000.0/6.0)*Math.Min(machine.fluidInputCount/4.0,cargoLimit*n)*4.0+0.75*n;
}
 // Progress may never exceed 100000 per unit, unless it already stood higher, so that unused gain
 // cannot pile up without bound.
 var progressLimit=Math.Max((long)machine.progress,100000L*n);
 var progress=Math.Min(progressLimit,Math.Max(0L,(long)machine.progress)+(long)Math.Min((double)progressLimit,Math.Max(0.0,gain)));
 // incrementLimit is the ceiling of input increments per item, for example 23 over 10 items gives
 // 3.
 var limit=(int)Math.Min(Math.Min(progress/10000L,(long)machine.fluidInputCount),(long)count);var incrementLimit=(int)Math.Min(int.MaxValue,
(Math.Max(0,(long)machine.fluidInputInc)+machine.fluidInputCount-1)/machine.fluidInputCount);
 // Caps the item count so that fluidOutputInc plus limit*incrementLimit still fits in an int.
 if(incrementLimit>0)limit=Math.Min(limit,(int)((Math.Max(0,(long)int.MaxValue-machine.fluidOutputInc))/
incrementLimit));
// Only the progress spent on processed items is removed; the remainder carries into the next tick.
machine.progress=(int)(progress-limit*10000L);
 if(limit<=0)return;
 // Increments are spread so that remainder items sit one level above oldLevel. For 10 items
 // holding 23 increments, 7 are at level 2 and 3 are at level 3. Processing takes the lower-level
 // items first.
 var increment=Math.Max(0,machine.fluidInputInc);var oldLevel=increment/machine.fluidInputCount;
var remainder=increment%machine.fluidInputCount;
var low=Math.Min(limit,machine.fluidInputCount-remainder);var high=limit-low;
 var chance=machine.produceProb;
 // Each level group is rolled separately because its success chance depends on its level; both
 // draws advance the machine's seed.
 var lowYield=FractionRandom.Binomial(low,Chance(chance,oldLevel),ref machine.seed);
var highYield=FractionRandom.Binomial(high,Chance(chance,
oldLevel+1),ref machine.seed);var produced=lowYield+highYield;var residue=limit-produced;var consumedIncrement=(long)low*oldLevel+
(long)high*(oldLevel+1);
 // Failed items carry their increments into the fluid output, while successful ones spend theirs.
 var outputIncrement=(long)(low-lowYield)*oldLevel+(long)(high-highYield)*(oldLevel+1);
machine.fluidInputCount-=limit;
 machine.fluidInputInc-=(int)consumedIncrement;
machine.fluidInputCargoCount=(float)Math.Max(0.0,cargo-limit/itemsPerCargo);
 // An emptied input resets cargo and increments so that rounding leftovers cannot survive without
 // items.
 if(machine.fluidInputCount==0){machine.fluidInputCargoCount=0;machine.fluidInputInc=0;}
 machine.productOutputCount+=produced;machine.fluidOutputCount+=residue;machine.fluidOutputInc+=(int)outputIncrement;

machine.productOutputTotal+=produced;machine.fluidOutputTotal+=residue;machine.fractionSuccess=produced>0;
machine.incUsed|=increment>0;
// The registers are shared arrays and are locked, as other threads may update them at the same
// time.
lock(products)products[machine.productId]+=produced;lock(consumption)
consumption[machine.fluidId]+=produced;
 }

 /// <summary>
 /// Scales the base chance by the table bonus for the level clamped to 0..10, and clamps the result
 /// to 0..1, with NaN giving 0.
 /// </summary>
 private static double Chance(double chance,int level)
 {var value=chance*(1.0+Cargo.accTableMilli[Math.Max(0,Math.Min(10,
level))]);return double.IsNaN(value)?0:Math.Max(0,Math.Min(1,value));}
}

internal static class FractionPowerBindings
{
 /// <summary>
 /// Keyed weakly by the consumer pool array, so a discarded pool drops its bindings; each entry
 /// maps a consumer id to its batch state.
 /// </summary>
 static System.Runtime.CompilerServices.ConditionalWeakTable<PowerConsumerComponent[],System.Collections.Generic.Dictionary<int,BatchState>>table=new System.Runtime.CompilerServices.ConditionalWeakTable<PowerConsumerComponent[],System.Collections.Generic.Dictionary<int,BatchState>>();
 internal static void Bind(PowerConsumerComponent[] pool,int id,BatchState state)
 {
 if(pool==null||id<=0||id>=pool.Length)return;
 var bindings=table.GetOrCreateValue(pool);BatchState current;
 // Writes only when the id is unbound or bound to a different state object.
 if(!bindings.TryGetValue(id,out current)||!ReferenceEquals(current,state))bindings[id]=state;
 }
 internal static void Remove(PowerConsumerComponent[] pool,int id)
 {System.Collections.Generic.Dictionary<int,BatchState>bindings;if(pool!=null&&table.TryGetValue(pool,out bindings))bindings.Remove(id);}
 /// <summary>
 /// Returns the bound state's Active count, or 1 when the pool, binding table or id is unknown.
 /// </summary>
 internal static int Multiplier(PowerConsumerComponent[] pool,int id)
 {System.Collections.Generic.Dictionary<int,BatchState>bindings;BatchState state;return pool==null||!table.TryGetValue(pool,out bindings)||
!bindings.TryGetValue(id,out state)?1:state.Active;}
 /// <summary>
 /// Replaces the table instead of clearing it, discarding every binding at once.
 /// </summary>
 internal static void Clear(){table=new System.Runtime.CompilerServices.ConditionalWeakTable<PowerConsumerComponent[],System.Collections.Generic.Dictionary<int,BatchState>>();}
}

[HarmonyLib.HarmonyPatch(typeof(FractionatorComponent),"InternalUpdate")] internal static class FractionatorBatch
{
 /// <summary>
 /// Carries the original product cap and success flag from the prefix to the finalizer; a Maximum
 /// of -1 means the prefix did nothing.
 /// </summary>
 internal struct Call{internal int Maximum;internal bool Success;}
 /// <summary>
 /// Ordered to run after other prefixes so that the batched pass sees their adjustments.
 /// </summary>
 [HarmonyLib.HarmonyPrefix] [HarmonyLib.HarmonyAfter("com.Valoneu.FactoryOverclock")][HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
 static void Prefix(ref FractionatorComponent __instance,PlanetFactory factory,float power,int[]productRegister,
int[]consumeRegister,out Call __state)
 {
  __state=new Call{Maximum=-1};
  if(ReferenceEquals(Plugin.Instance,null))return;
  var state=Plugin.Instance.Engine.FractionState(factory.planetId,__instance.entityId);if(state==null||state.Active<=1)return;
  Fractionation.Process(ref __instance,state.Active,power,productRegister,consumeRegister);
  // The cap is zeroed before the original update runs; the finalizer must put it back.
  __state=new Call{Maximum=__instance.productOutputMax,Success=__instance.fractionSuccess};__instance.productOutputMax=0;
 }
 [HarmonyLib.HarmonyFinalizer]
 static Exception Finalizer(ref FractionatorComponent __instance,Call __state,float power,ref uint __result,Exception __exception)
 {
  if(__state.Maximum<0)return __exception;
  __instance.productOutputMax=__state.Maximum;__instance.fractionSuccess=__state.Success;
  // isWorking needs input plus room in both outputs, and the returned status is 1 only with at
  // least 0.1 power and a working machine.
  __instance.isWorking=__instance.fluidInputCount>0&&__instance.productOutputCount<__instance.productOutputMax&&
__instance.fluidOutputCount<__instance.fluidOutputMax;__result=power>=0.1f&&__instance.isWorking?1u:0u;
  return __exception;
 }
}

[HarmonyLib.HarmonyPatch(typeof(FractionatorComponent),"SetPCState")] internal static class FractionatorPower
{
 /// <summary>
 /// Replaces the power request only for bound batches above 1; returning false skips the original.
 /// </summary>
 [HarmonyLib.HarmonyPrefix] internal static bool Prefix(ref FractionatorComponent __instance,PowerConsumerComponent[]pcPool)
 {
  var multiplier=FractionPowerBindings.Multiplier(pcPool,__instance.pcId);if(multiplier<=1)return true;
  if(__instance.pcId<=0||__instance.pcId>=pcPool.Length)return false;
  double cargo=Math.Max(0f,__instance.fluidInputCargoCount);var itemsPerCargo=cargo>0.0001?__instance.fluidInputCount/cargo:4.0;
  // Surplus counts items beyond 30 per batch unit, for example cargo 8 and multiplier 2 give
  // 4*4=16, which is under 30, so the surplus is 0 and the request stays at base 1000 times the
  // ratio.
  var surplus=Math.Max(0.0,Math.Min(cargo/multiplier,30.0)*itemsPerCargo-30.0);
  // Adding 0.5 before the int cast rounds to the nearest whole energy value.
  var power=((surplus*50.0+1000.0)*Cargo.powerTableRatio[__instance.incLevel]+0.5);
  pcPool[__instance.pcId].SetRequiredEnergy(__instance.isWorking,(int)Math.Min(int.MaxValue,power));
  pcPool[__instance.pcId].requiredEnergy=BatchMath.Energy(pcPool[__instance.pcId].requiredEnergy,multiplier);
  return false;
 }
}

[HarmonyLib.HarmonyPatch(typeof(FactorySystem),"RemoveFractionatorComponent")] internal static class RemoveFractionator
{
 /// <summary>
 /// Runs before the game removes the fractionator, so the pool entry still holds its pcId and
 /// entityId.
 /// </summary>
 [HarmonyLib.HarmonyPrefix] static void Prefix(FactorySystem __instance,int id)
 {
  if(Plugin.Instance==null||id<=0||id>=__instance.fractionatorPool.Length)return;
  var machine=__instance.fractionatorPool[id];
  if(__instance.factory.powerSystem!=null)FractionPowerBindings.Remove(__instance.factory.powerSystem.consumerPool,machine.pcId);
  Plugin.Instance.Engine.Remove(__instance.factory.planetId,machine.entityId);
 }
}

 /// <summary>
 /// Borrows sprites, materials and tint colours from existing game widgets: the control panel sort
 /// filter box, the assembler copy button and the first station-window slider that has a handle. It
 /// needs UIRoot.instance.uiGame to be set up when constructed.
 /// </summary>
 internal sealed class NativeSkin
 {
  readonly UIComboBox combo;readonly UnityEngine.UI.Button button;readonly UnityEngine.UI.Slider slider;
  internal NativeSkin()
  {
   var game=UIRoot.instance.uiGame;combo=game.controlPanelWindow.filterPanel.sortFilterBox;
   var assembler=game.assemblerWindow.copyButton;
   if(assembler!=null)button=assembler.button;
   if(game.stationWindow!=null)foreach(var candidate in game.stationWindow.GetComponentsInChildren<UnityEngine.UI.Slider>(true))
    if(candidate.handleRect!=null){slider=candidate;break;}
  }
  /// <summary>
  /// Copies only appearance fields; a null source leaves the target untouched.
  /// </summary>
  internal static void Copy(UnityEngine.UI.Image target,UnityEngine.UI.Image source)
  {
   if(source==null)return;target.sprite=source.sprite;target.type=source.type;target.material=source.material;
   target.color=source.color;target.fillCenter=source.fillCenter;target.pixelsPerUnitMultiplier=source.pixelsPerUnitMultiplier;
  }
  internal void Input(UnityEngine.UI.Image target)
  {Copy(target,combo.GetComponent<UnityEngine.UI.Image>());target.color=new UnityEngine.Color(.09f,.14f,.16f,1);}
  internal void Button(UnityEngine.UI.Button target)
  {
   // Falls back to the combo box image when no copy button was found, and the colour tint is
   // copied only from a real button.
   Copy((UnityEngine.UI.Image)target.targetGraphic,button!=null?button.targetGraphic as UnityEngine.UI.Image:combo.GetComponent<UnityEngine.UI.Image>());
   if(button!=null){target.colors=button.colors;target.transition=UnityEngine.UI.Selectable.Transition.ColorTint;}
  }
  internal void Popup(UnityEngine.UI.Image target)
  {Copy(target,combo.m_DropDownList.GetComponent<UnityEngine.UI.Image>());target.color=new UnityEngine.Color(.075f,.11f,.13f,1);}
  internal void Option(UnityEngine.UI.Button target)
  {
   // Options drop the sprite and use a white image so that the tint colours alone set their look.
   var image=target.targetGraphic as UnityEngine.UI.Image;image.sprite=null;image.material=null;image.color=UnityEngine.Color.white;
   var colors=target.colors;colors.normalColor=new UnityEngine.Color(.09f,.14f,.16f,1);
   colors.highlightedColor=new UnityEngine.Color(.22f,.39f,.44f,1);colors.selectedColor=colors.highlightedColor;
   colors.pressedColor=new UnityEngine.Color(.14f,.27f,.31f,1);target.colors=colors;
  }
  internal void Scrollbar(UnityEngine.UI.Scrollbar target)
  {
   if(combo.m_Scrollbar==null)return;
   Copy(target.GetComponent<UnityEngine.UI.Image>(),combo.m_Scrollbar.GetComponent<UnityEngine.UI.Image>());
   Copy(target.targetGraphic as UnityEngine.UI.Image,combo.m_Scrollbar.targetGraphic as UnityEngine.UI.Image);
   target.colors=combo.m_Scrollbar.colors;
  }
  internal void Slider(UnityEngine.UI.Slider target,UnityEngine.UI.Image background)
  {
   if(slider==null)return;var source=slider.GetComponent<UnityEngine.UI.Image>();
   // Without an image on the slider itself, it takes the first child image whose name contains
   // "background" and which is not the handle.
   if(source==null)foreach(var candidate in slider.GetComponentsInChildren<UnityEngine.UI.Image>(true))
    if(candidate.transform!=slider.handleRect&&candidate.name.IndexOf("background",StringComparison.OrdinalIgnoreCase)>=0)
    {source=candidate;break;}
   Copy(background,source);background.color=new UnityEngine.Color(.07f,.12f,.14f,1);
   Copy(target.targetGraphic as UnityEngine.UI.Image,slider.handleRect.GetComponent<UnityEngine.UI.Image>());
   target.colors=slider.colors;
  }
  internal void Arrow(UnityEngine.RectTransform parent,UnityEngine.Font font)
  {
   var node=new UnityEngine.GameObject("Native dropdown arrow",typeof(UnityEngine.RectTransform));
   node.transform.SetParent(parent,false);var transform=node.GetComponent<UnityEngine.RectTransform>();
   transform.anchorMin=transform.anchorMax=transform.pivot=new UnityEngine.Vector2(1,.5f);
   transform.anchoredPosition=new UnityEngine.Vector2(-8,0);transform.sizeDelta=new UnityEngine.Vector2(12,14);
   // Uses the first combo child image whose name contains "arrow" or "down"; without one it draws
   // a text glyph instead.
   foreach(var image in combo.GetComponentsInChildren<UnityEngine.UI.Image>(true))
   {
    var name=image.name.ToLowerInvariant();
    if(name.Contains("arrow")||name.Contains("down"))
    {Copy(node.AddComponent<UnityEngine.UI.Image>(),image);node.GetComponent<UnityEngine.UI.Image>().raycastTarget=false;return;}
   }
   var text=node.AddComponent<UnityEngine.UI.Text>();text.font=font;text.fontSize=12;text.text="▾";
   text.alignment=UnityEngine.TextAnchor.MiddleCenter;text.raycastTarget=false;
  }
  /// <summary>
  /// Copies every enabled Image or RawImage under source that covers at least 85% of its width and
  /// 80% of its height into stretched, non-clickable children of target.
  /// </summary>
  internal void Frame(UnityEngine.RectTransform source,UnityEngine.RectTransform target)
  {
   var corners=new UnityEngine.Vector3[4];var bounds=source.rect;if(bounds.width<=0||bounds.height<=0)return;
   foreach(var graphic in source.GetComponentsInChildren<UnityEngine.UI.Graphic>(true))
   {
    if(!graphic.enabled||(!(graphic is UnityEngine.UI.Image)&&!(graphic is UnityEngine.UI.RawImage)))continue;
    graphic.rectTransform.GetWorldCorners(corners);
    var lower=source.InverseTransformPoint(corners[0]);var upper=source.InverseTransformPoint(corners[2]);
    var width=upper.x-lower.x;var height=upper.y-lower.y;
    if(width<bounds.width*.85f||height<bounds.height*.8f)continue;
    var hidden=false;
    // Walks from the graphic up to source; any inactive object on the way hides the graphic.
    for(var parent=graphic.transform;parent!=source&&parent!=null;parent=parent.parent)
     if(!parent.gameObject.activeSelf){hidden=true;break;}
    if(hidden)continue;
    var node=new UnityEngine.GameObject("Native window "+graphic.name,typeof(UnityEngine.RectTransform));
    node.transform.SetParent(target,false);
    var transform=node.GetComponent<UnityEngine.RectTransform>();
    transform.anchorMin=UnityEngine.Vector2.zero;transform.anchorMax=UnityEngine.Vector2.one;
    transform.offsetMin=transform.offsetMax=UnityEngine.Vector2.zero;
    UnityEngine.UI.Graphic copy;
    var image=graphic as UnityEngine.UI.Image;
    if(image!=null){var copyImage=node.AddComponent<UnityEngine.UI.Image>();Copy(copyImage,image);copy=copyImage;}
    else{var raw=(UnityEngine.UI.RawImage)graphic;var copyRaw=node.AddComponent<UnityEngine.UI.RawImage>();
     copyRaw.texture=raw.texture;copyRaw.uvRect=raw.uvRect;copyRaw.material=raw.material;
     copyRaw.color=raw.color;copy=copyRaw;}
    copy.raycastTarget=false;
   }
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(AssemblerComponent),"UpdateNeeds")] internal static class AssemblerInputBuffer
 {
  [HarmonyLib.HarmonyPostfix] [HarmonyLib.HarmonyPriority(0)] static void Postfix(ref AssemblerComponent __instance)
  {var recipe=__instance.recipeExecuteData;if(!Plugin.UsesDoubleInputBuffer(recipe))return;
   // Integer division gives the target stock; for example speedOverride 10000 and timeSpend 600000
   // give 3+1=4, and the minimum is 2.
   var target=Math.Max(2L,__instance.speedOverride*180L/recipe.timeSpend+1L);
   for(int i=0,count=Math.Min(__instance.needs.Length,recipe.requires.Length);i<count;i++)
    if(__instance.served[i]<Math.Min(int.MaxValue,2*target*recipe.requireCounts[i]))__instance.needs[i]=recipe.requires[i];}
 }
 [HarmonyLib.HarmonyPatch(typeof(PlanetFactory),"BeforeGameTick")] internal static class BeforeWorkers
 {
  [HarmonyLib.HarmonyPostfix] [HarmonyLib.HarmonyPriority(0)]
  static void Postfix(PlanetFactory __instance){if(Plugin.Instance!=null)Plugin.Instance.Engine.SyncFactory(__instance);}
 }
 [HarmonyLib.HarmonyPatch(typeof(AssemblerComponent),"InternalUpdate")] internal static class AssemblerBatch
 {
  [HarmonyLib.HarmonyPrefix] [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
  static bool Prefix(ref AssemblerComponent __instance,ref float power,out QuavaVex.Production.RecipeOutput __state)
  {var recipe=__instance.recipeExecuteData;var external=Plugin.ExternalRecipeOutput==null?1:Plugin.ExternalRecipeOutput(__instance.recipeType);
   // The external multiplier defaults to 1, and the larger of it and the engine's multiplier wins.
   var batch=Math.Max(BatchEngine.Multiplier(recipe),external);
   if(!QuavaVex.Production.RecipeOutput.Begin(recipe,__instance.produced,batch,out __state))return false;
   QuavaVex.Production.RecipeOutput.Accelerate(ref power,__instance.recipeExecuteData,batch,__instance.speed,__instance.speedOverride,__instance.extraSpeed,!__instance.replicating||__instance.recipeExecuteData!=null&&!(__instance.time<__instance.recipeExecuteData.timeSpend));
   return true;}
  [HarmonyLib.HarmonyPriority(0)]
  [HarmonyLib.HarmonyFinalizer] static Exception Finalizer(ref AssemblerComponent __instance,int[]productRegister,QuavaVex.Production.RecipeOutput __state,Exception __exception)
  {__state.End(__instance.recipeExecuteData,__instance.produced,productRegister);return __exception;}
 }

 [HarmonyLib.HarmonyPatch(typeof(LabComponent),"InternalUpdateAssemble")] internal static class LabBatch
 {
  [HarmonyLib.HarmonyPrefix] [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
  static bool Prefix(ref LabComponent __instance,ref float power,out QuavaVex.Production.RecipeOutput __state)
  {var recipe=__instance.recipeExecuteData;var external=Plugin.ExternalLabOutput==null?1:Plugin.ExternalLabOutput();
   // Research mode never batches.
   var batch=__instance.researchMode?1:Math.Max(BatchEngine.Multiplier(recipe),external);
   if(!QuavaVex.Production.RecipeOutput.Begin(recipe,__instance.produced,batch,out __state))return false;
   QuavaVex.Production.RecipeOutput.Accelerate(ref power,__instance.recipeExecuteData,batch,__instance.speed,__instance.speedOverride,__instance.extraSpeed,!__instance.replicating||__instance.recipeExecuteData!=null&&!(__instance.time<__instance.recipeExecuteData.timeSpend));
   return true;}
  [HarmonyLib.HarmonyPriority(0)]
  [HarmonyLib.HarmonyFinalizer] static Exception Finalizer(ref LabComponent __instance,int[]productRegister,QuavaVex.Production.RecipeOutput __state,Exception __exception)
  {__state.End(__instance.recipeExecuteData,__instance.produced,productRegister);return __exception;}
 }
 [HarmonyLib.HarmonyPatch(typeof(LabComponent),"UpdateNeedsAssemble")] internal static class LabInputBuffer
 {
  [HarmonyLib.HarmonyPostfix] [HarmonyLib.HarmonyPriority(0)] static void Postfix(ref LabComponent __instance)
  {
  var recipe=__instance.recipeExecuteData;if(__instance.researchMode)return;
if(!Plugin.UsesDoubleInputBuffer(recipe))return;
  // The ternary binds last: very long recipes use 6, otherwise speedOverride is rounded to whole
  // units, for example 10000 gives 3*1+3=6 and 20000 gives 9.
  var speed=recipe.timeSpend>5400000?6L:3L*((__instance.speedOverride+5001L)/10000L)+3L;
   for(int i=0,count=Math.Min(__instance.needs.Length,__instance.served.Length);i<count;i++)
    {var target=2*speed;if(__instance.served[i]<target)__instance.needs[i]=recipe.requires[i];}
  }
 }
 [HarmonyLib.HarmonyPatch(typeof(FactorySystem),"RemoveAssemblerComponent")] internal static class RemoveAssembler
 {
  [HarmonyLib.HarmonyPrefix] static void Prefix(FactorySystem __instance,int id)
  {if(Plugin.Instance!=null&&id>0&&id<__instance.assemblerPool.Length)Plugin.Instance.Engine.Remove(__instance.factory.planetId,__instance.assemblerPool[id].entityId);}
 }
 [HarmonyLib.HarmonyPatch(typeof(FactorySystem),"RemoveLabComponent")] internal static class RemoveLab
 {
  [HarmonyLib.HarmonyPrefix] static void Prefix(FactorySystem __instance,int id)
  {if(Plugin.Instance!=null&&id>0&&id<__instance.labPool.Length)Plugin.Instance.Engine.Remove(__instance.factory.planetId,__instance.labPool[id].entityId);}
 }
 [HarmonyLib.HarmonyPatch(typeof(VFInput),"UpdateGameStates")] internal static class InputGuard
 {
  /// <summary>
  /// Runs after the game has set its input flags each update, so when the panel blocks, these
  /// overrides are the values left in place; while editing it also marks text input.
  /// </summary>
  [HarmonyLib.HarmonyPostfix] [HarmonyLib.HarmonyPriority(0)] static void Postfix()
  {if(Plugin.Instance==null||Plugin.Instance.Panel==null||!Plugin.Instance.Panel.Blocking)return;
	   VFInput.onGUI=VFInput.onGUIOperate=VFInput.inScrollView=true;
	   if(Plugin.Instance.Panel.Editing)VFInput.inputing=true;}
 }
}
