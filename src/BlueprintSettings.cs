/*
 * Stores a machine's multiplier as a 7-int trailer appended to building parameters, so it travels
 * through copy, paste and blueprints. Read validates the trailer and Stamp writes it, replacing an
 * existing one. Kind classifies an entity, and Capture, Compatible, Paste, ApplyBuilt and
 * ApplyNewBuildingDefaults use these to copy a multiplier into parameters, test a target, and
 * apply it through BatchEngine.Request or the external storage callbacks.
 */
using System; using System.Reflection;
namespace QuavaVex.HoneyIShrunkTheFactory {
 /// <summary>
 /// Length is the size of the parameters before the trailer, and Source is the array the tag was
 /// read from.
 /// </summary>
 internal sealed class MultiplierTag { internal int Kind, Proto, Value, Length; internal bool DoubleBaseBuffer; internal int[] Source; }
 internal static class BlueprintSettings {
  /// <summary>
  /// Kind 5 marks storage whose multiplier is read and applied through the Plugin callbacks rather
  /// than the engine.
  /// </summary>
  private const int ExternalStorage = 5; private const int Magic=0x4846534D,Version=1,Size=7;
  /// <summary>
  /// The trailer is magic, setting, kind, proto, value, prefix length and an XOR checksum. For a
  /// 10-int array, n is 3, so index 8 must hold 3. Setting 2 is valid only with value 1 on a
  /// non-storage kind.
  /// </summary>
  internal static bool Read(int[] parameters, out MultiplierTag tag){ tag=null; if(parameters==null || parameters.Length<Size) return false; int n=parameters.Length-Size; var kind=parameters[n+2]; var value=parameters[n+4]; var setting=parameters[n+1]; if(parameters[n]!=Magic || (setting!=1 && (setting!=2 || value!=1 || kind==ExternalStorage)) || kind<1 || kind>ExternalStorage || parameters[n+3]<=0 || parameters[n+4]<1 || parameters[n+4]>BatchMath.HardLimit || parameters[n+5]!=n || parameters[n+6]!=(Magic^setting^kind^parameters[n+3]^parameters[n+4]^n)) return false; tag=new MultiplierTag{Kind=kind,Proto=parameters[n+3],Value=parameters[n+4],Length=n,Source=parameters,DoubleBaseBuffer=setting==2}; return true; }
  /// <summary>
  /// When length covers the whole array and that array already ends in a valid tag, the old trailer
  /// is dropped first, so tags never stack. Setting 2 is written only for value 1 on a non-storage
  /// kind.
  /// </summary>
  internal static int[] Stamp(int[] parameters,int length,int kind,int proto,int value,bool doubleBaseBuffer=false){ if(length<0 || length>(parameters==null?0:parameters.Length)) throw new ArgumentOutOfRangeException("length"); MultiplierTag old; if(parameters!=null && length==parameters.Length && Read(parameters,out old)) length=old.Length; int[] result=new int[length+Size]; if(length>0) Array.Copy(parameters,result,length); int v=BatchMath.Clamp(value); int setting=doubleBaseBuffer && v==1 && kind!=ExternalStorage ? 2 : 1; result[length]=Magic;result[length+1]=setting;result[length+2]=kind;result[length+3]=proto;result[length+4]=v;result[length+5]=length;result[length+6]=Magic^setting^kind^proto^v^length; return result; }
  /// <summary>
  /// Returns 1 for an assembler, 2 for a lab not in research mode, 3 for a fractionator, 4 for a
  /// power exchanger, and 0 otherwise. It also returns 0 when the entity has a positive customId,
  /// and each pool slot must point back at the entity.
  /// </summary>
  internal static int Kind(PlanetFactory factory,int entity){ if(factory==null || entity<=0 || entity>=factory.entityPool.Length || factory.entityPool[entity].id!=entity) return 0; var data=factory.entityPool[entity]; var fs=factory.factorySystem; if(fs==null) return 0; if(CustomComponentId!=null && (int)CustomComponentId.GetValue(data)>0) return 0; if(data.assemblerId>0 && data.assemblerId<fs.assemblerPool.Length && fs.assemblerPool[data.assemblerId].entityId==entity) return 1; if(data.labId>0 && data.labId<fs.labPool.Length && fs.labPool[data.labId].entityId==entity && !fs.labPool[data.labId].researchMode) return 2; if(data.fractionatorId>0 && data.fractionatorId<fs.fractionatorPool.Length && fs.fractionatorPool[data.fractionatorId].entityId==entity) return 3; if(data.powerExcId>0 && factory.powerSystem!=null && factory.powerSystem.excPool!=null && data.powerExcId<factory.powerSystem.excPool.Length && factory.powerSystem.excPool[data.powerExcId].entityId==entity) return 4; return 0; }
        /// <summary>
        /// Null when EntityData has no customId field, in which case Kind skips that check.
        /// </summary>
        private static readonly FieldInfo CustomComponentId=typeof(EntityData).GetField("customId");
  /// <summary>
  /// Storage with a positive external multiplier is stamped as kind 5. Otherwise the stamp is
  /// written only when the entity kind matches the building type, using Requested, or 1 when the
  /// machine has no record.
  /// </summary>
  internal static void Capture(BatchEngine engine,ref BuildingParameters settings,int objectId,PlanetFactory factory){ if(objectId<=0) return; var external=Plugin.ReadExternalMultiplier; int externalValue=settings.type==BuildingType.Storage && external!=null?external(factory,objectId):0; if(externalValue>0){settings.parameters=Stamp(settings.parameters,settings.parameters==null?0:settings.parameters.Length,ExternalStorage,settings.itemId,externalValue,false);return;} int kind=Kind(factory,objectId); if(kind==0) return; if((kind==1 && settings.type!=BuildingType.Assembler)||(kind==2 && settings.type!=BuildingType.Lab)||(kind==3 && settings.type!=BuildingType.Fractionate)||(kind==4 && settings.type!=BuildingType.PowerExchanger)) return; BatchState state;int value=engine.States.TryGetValue(BatchEngine.Key(factory.planetId,objectId),out state)?state.Requested:1; settings.parameters=Stamp(settings.parameters,settings.parameters==null?0:settings.parameters.Length,kind,factory.entityPool[objectId].protoId,value,state!=null && state.DoubleBaseBuffer); }
  /// <summary>
  /// A negative objectId names a prebuild, which must match the tag's proto for storage or
  /// fractionators unless the game already accepted the paste. For built entities the kind must
  /// match, and assemblers and labs also need the same recipe unless the paste was accepted
  /// natively.
  /// </summary>
  internal static bool Compatible(ref BuildingParameters settings,MultiplierTag tag,int objectId,PlanetFactory factory,bool nativeAccepted){ if(factory==null || objectId==0) return false; if(objectId<0){ int prebuildId=-objectId; if(prebuildId<=0 || factory.prebuildPool==null || prebuildId>=factory.prebuildPool.Length || factory.prebuildPool[prebuildId].id!=prebuildId)return false; if(tag.Kind==ExternalStorage)return settings.type==BuildingType.Storage && factory.prebuildPool[prebuildId].protoId==tag.Proto; return nativeAccepted || (tag.Kind==3 && settings.type==BuildingType.Fractionate && factory.prebuildPool[prebuildId].protoId==tag.Proto); } if(tag.Kind==ExternalStorage)return settings.type==BuildingType.Storage && objectId<factory.entityPool.Length && factory.entityPool[objectId].protoId==tag.Proto && Plugin.ReadExternalMultiplier!=null && Plugin.ApplyExternalMultiplier!=null && Plugin.ReadExternalMultiplier(factory,objectId)>0; int kind=Kind(factory,objectId); if(kind!=tag.Kind)return false; if(kind==3)return settings.type==BuildingType.Fractionate; if(kind==4)return settings.type==BuildingType.PowerExchanger; var data=factory.entityPool[objectId]; if(kind==1)return settings.type==BuildingType.Assembler && (nativeAccepted || factory.factorySystem.assemblerPool[data.assemblerId].recipeId==settings.recipeId); return settings.type==BuildingType.Lab && settings.mode0!=2 && (nativeAccepted || factory.factorySystem.labPool[data.labId].recipeId==settings.recipeId); }
  /// <summary>
  /// A prebuild receives the tag in its parameters and paramCount is updated, so ApplyBuilt applies
  /// the tag once the building is finished. A built entity is updated immediately.
  /// </summary>
  internal static bool Paste(BatchEngine engine,ref BuildingParameters settings,int objectId,PlanetFactory factory,bool nativeAccepted){ MultiplierTag tag; if(!Read(settings.parameters,out tag) || !Compatible(ref settings,tag,objectId,factory,nativeAccepted)) return false; if(objectId<0){ int prebuildId=-objectId; var prebuild=factory.prebuildPool[prebuildId]; int length=prebuild.parameters==null?0:System.Math.Min(System.Math.Max(0,prebuild.paramCount),prebuild.parameters.Length); factory.prebuildPool[prebuildId].parameters=Stamp(prebuild.parameters,length,tag.Kind,prebuild.protoId,tag.Value,tag.DoubleBaseBuffer); factory.prebuildPool[prebuildId].paramCount=factory.prebuildPool[prebuildId].parameters.Length; return true; } if(tag.Kind==ExternalStorage) Plugin.ApplyExternalMultiplier(factory,objectId,tag.Value); else engine.Request(factory,objectId,tag.Kind==2,tag.Value,tag.DoubleBaseBuffer); return true; }
  internal static void ApplyBuilt(BatchEngine engine,int entityId,int[] parameters,PlanetFactory factory){ MultiplierTag tag; if(!Read(parameters,out tag)) return; if(tag.Kind==ExternalStorage){ if(factory!=null && entityId>0 && entityId<factory.entityPool.Length && factory.entityPool[entityId].protoId==tag.Proto && Plugin.ApplyExternalMultiplier!=null) Plugin.ApplyExternalMultiplier(factory,entityId,tag.Value); return; } if(Kind(factory,entityId)==tag.Kind) engine.Request(factory,entityId,tag.Kind==2,tag.Value,tag.DoubleBaseBuffer); }
  /// <summary>
  /// Only buildings finished from a prebuild and lacking a record get one. That record is created
  /// with count 1 and explicitOne left true, so a new fractionator starts with a doubled input
  /// buffer.
  /// </summary>
  internal static void ApplyNewBuildingDefaults(BatchEngine engine,PlanetFactory factory,int prebuildId,int entityId){ if(prebuildId<=0) return; int kind=Kind(factory,entityId); if(kind==0) return; if(!engine.States.ContainsKey(BatchEngine.Key(factory.planetId,entityId))) engine.Request(factory,entityId,kind==2,1); }
 }
}
