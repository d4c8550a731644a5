/*
 * An immutable record of one cave expansion build, passed from stage to stage. Disabled or
 * Building create the first record, and each With method returns a new record rather than changing
 * the old one. WithGeometry adds entrances, path samples, resource ids and chest ids. WithAudit
 * then sets Passed or Failed along with the audit counts, and WithFailure marks the build Failed
 * while keeping everything gathered so far.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Globalization; using System.Linq; using UnityEngine;
namespace MuckReforged
{ internal sealed class CavePathSample { internal string Source{get;} internal Vector3 Floor{get;} internal float Width{get;}
 internal CavePathSample(string source,Vector3 floor,float width){Source=source;Floor=floor;Width=width;} }
 internal sealed class CaveBuildResult { internal CaveBuildState State{get;} internal int RequestedCount{get;} internal int EntranceCount=>Entrances.Count; internal int ResourceCount=>ResourceIds.Count; internal int TreasureCount=>ChestIds.Count; internal string Details{get;}
  /// <summary>
  /// Passed alone is not enough: at least one physics check must also have been counted, so an
  /// audit that ran no physics checks never reports as validated.
  /// </summary>
  internal bool PhysicsValidated=>State==CaveBuildState.Passed&&PhysicsChecks>0; internal int PhysicsChecks{get;} internal int MeshChecks{get;} internal int NavigationComponents{get;} internal int ExitReachableNodes{get;}
  internal ReadOnlyCollection<Vector3> Entrances{get;} internal ReadOnlyCollection<CavePathSample> PathSamples{get;} internal ReadOnlyCollection<int> ResourceIds{get;} internal ReadOnlyCollection<int> ChestIds{get;}
  CaveBuildResult(CaveBuildState state,int requested,string details) : this(state,requested,details,null,null,null,null,0,0,0,0) {}
  /// <summary>
  /// Null collections become empty, and each input is copied with ToArray, so changes the caller
  /// makes to its own collection afterwards do not show up in this record.
  /// </summary>
  CaveBuildResult(CaveBuildState state,int requested,string details,IEnumerable<Vector3> entrances,IEnumerable<CavePathSample> samples,IEnumerable<int> resources,IEnumerable<int> chests,int physics,int mesh,int components,int reachable){State=state;RequestedCount=requested;Details=details;Entrances=Array.AsReadOnly((entrances??Enumerable.Empty<Vector3>()).ToArray());PathSamples=Array.AsReadOnly((samples??Enumerable.Empty<CavePathSample>()).ToArray());ResourceIds=Array.AsReadOnly((resources??Enumerable.Empty<int>()).ToArray());ChestIds=Array.AsReadOnly((chests??Enumerable.Empty<int>()).ToArray());PhysicsChecks=physics;MeshChecks=mesh;NavigationComponents=components;ExitReachableNodes=reachable;}
  internal static CaveBuildResult Disabled(){return new CaveBuildResult(CaveBuildState.Disabled,0,"No expansion caves requested.");}
  internal static CaveBuildResult Building(int count){return new CaveBuildResult(CaveBuildState.Building,count,"Awaiting actual mesh/physics validation.");}
  /// <summary>
  /// Keeps the geometry and audit counts and replaces only the state and details, so a failed
  /// record still shows how far the build got.
  /// </summary>
  internal CaveBuildResult WithFailure(string details){return new CaveBuildResult(CaveBuildState.Failed,RequestedCount,details,Entrances,PathSamples,ResourceIds,ChestIds,PhysicsChecks,MeshChecks,NavigationComponents,ExitReachableNodes);}
  /// <summary>
  /// The four audit counts are reset to zero because they described the earlier geometry, and State
  /// and Details carry over unchanged.
  /// </summary>
  internal CaveBuildResult WithGeometry(IEnumerable<Vector3> entrances,IEnumerable<CavePathSample> samples,IEnumerable<int> resources,IEnumerable<int> chests){return new CaveBuildResult(State,RequestedCount,Details,entrances,samples,resources,chests,0,0,0,0);}
  /// <summary>
  /// With pass false the state becomes Failed, but the supplied counts are kept for diagnosis.
  /// </summary>
  internal CaveBuildResult WithAudit(bool pass,string details,int physics,int mesh,int comps,int reachable){return new CaveBuildResult(pass?CaveBuildState.Passed:CaveBuildState.Failed,RequestedCount,details,Entrances,PathSamples,ResourceIds,ChestIds,physics,mesh,comps,reachable);}
 }
}
