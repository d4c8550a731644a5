/*
 * Builds the connected cave expansion beneath the terrain. It shapes a walkable apron and buried
 * boulders at each surface entrance, then lays out one descending access corridor, one mining
 * chamber and one gallery per entrance, all meeting in a central combat chamber. It also places
 * seeded treasure chests and ore probes, and supplies named camera points and look targets for
 * visual checks. The methods share the static ExteriorRoutes and ChamberFloors collections.
 * ChamberFloors is built with the mining chambers first in entrance order and the combat chamber
 * last, and AddTreasureChambers and ExpansionVisualAuditPoints rely on that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MuckReforged {
internal static partial class CaveNetwork {
	private static bool TryRaycastTerrain(Vector3 origin, MeshCollider terrainCollider, int mask, out RaycastHit terrainHit) {
		terrainHit=default;
		// Every collider along the 2400-unit downward ray is returned, not just the first. This
		// lets a prop or roof above the ground be skipped instead of hiding the terrain. Trigger
		// colliders are never reported.
		var hits=Physics.RaycastAll(origin,Vector3.down,2400f,mask,QueryTriggerInteraction.Ignore);
		if(hits==null||hits.Length==0)return false;
		// RaycastAll gives no ordering, so sorting by distance makes the first match the highest
		// terrain surface under the origin.
		Array.Sort(hits,(left,right)=>left.distance.CompareTo(right.distance));
		foreach(var hit in hits)if(hit.collider==terrainCollider){terrainHit=hit;return true;}
		return false;
	}

	private static bool HasSafeEntranceProfile(Vector3 point,Vector3 inward,MeshCollider terrainCollider,int mask,float waterY) {
		// Negative distances sample outside the entrance and positive ones sample inward along the
		// ramp. Each sample is cast from 1200 units above.
		var distances=new[]{-12f,-8f,-4f,8f,16f,26f,38f};
		foreach(var distance in distances) {
			if(!TryRaycastTerrain(point+inward*distance+Vector3.up*1200f,terrainCollider,mask,out var hit))return false;
			// A sample fails if it is within 10 units of the water level or if its surface normal
			// is too steep, meaning its dot product with up is below 0.52.
			if(hit.point.y<=waterY+10f||Vector3.Dot(hit.normal,Vector3.up)<0.52f)return false;
			// Outside samples may differ in height by at most 0.45 per unit of distance. At -8,
			// for example, the terrain must lie within 3.6 of the entrance height.
			if(distance<0f&&Mathf.Abs(hit.point.y-point.y)>-distance*0.45f)return false;
			// Only the two deepest samples (26 and 38) run this check. It rejects terrain that
			// falls more than 10.9 below the ramp's descent line at that distance.
			if(distance>=26f&&hit.point.y<point.y-distance*CaveExpansionPlan.AccessSlope+10f+0.9f)return false;
		}
		return true;
	}

	static void BuildSurfaceArch(Transform anchor, Material material) {
		var position=anchor.position;
		// Inward is the horizontal direction toward the world origin. An anchor almost on the
		// vertical axis normalizes to near zero and falls back to forward.
		var inward=new Vector3(-position.x,0f,-position.z).normalized;
		if(inward.sqrMagnitude<0.1f)inward=Vector3.forward;
		var rotation=Quaternion.LookRotation(inward,Vector3.up);
		var side=rotation*Vector3.right;
		CreateEntranceApron(anchor,rotation,material);
		// The anchor name is combined with the game seed, so each entrance gets its own rock
		// layout that repeats for the same world.
		var seed=StableHash(anchor.name)^GameManager.GetSeed();
		for(int side_index=-1;side_index<=1;side_index+=2)
		for(int row=0;row<3;row++) {
			// Rocks on the positive side use noise indices 4 to 6 and the negative side uses 0 to
			// 2, so no two rocks share noise values.
			int index=row+(side_index>0?4:0);
			// Before noise, the rows start at -0.7, 2.5 and 5.7 units inward.
			float localZ=-0.7f+row*3.2f+Noise01(index,4,seed)*0.7f;
			// 0.47123888 radians is 27 degrees. Rocks past the entrance sink by about 0.51 per
			// unit inward, so a rock 6 units in drops about 3.06.
			float floor=-Mathf.Tan(0.47123888f)*Mathf.Max(0f,localZ);
			float lateral=6.55f-row*0.12f+Noise01(index,5,seed)*0.35f;
			Vector3 local=side*side_index*lateral+Vector3.up*(floor+0.85f+Noise01(index,6,seed)*0.35f);
			Vector3 scale=new Vector3(
				2.25f+Noise01(index,7,seed)*0.65f,
				2.45f+Noise01(index,8,seed)*0.8f,
				2.55f+Noise01(index,9,seed)*0.75f);
			// Every tilt angle is multiplied by the side sign, so the two shoulders mirror each
			// other.
			Quaternion localRotation=rotation*Quaternion.Euler(
				side_index*(4f+row*3f),
				side_index*(9f+row*11f),
				side_index*(8f-row));
			CreateLowPolyRock(anchor,$"Entrance Buried Shoulder {side_index} {row}",anchor.position+inward*localZ+local,scale,localRotation,material,false);
		}
	}

	static void CreateEntranceApron(Transform anchor,Quaternion rotation,Material material) {
		// Rows run from 12 units outside the entrance (negative z) to 22 units inside, with finer
		// spacing near the threshold. Lateral values are fractions of each row's half-width.
		var rows=new[]{-12f,-10f,-8f,-6f,-4f,-2f,-1f,0f,1f,2f,4f,6f,8f,10f,12f,14f,16f,18f,20f,22f};
		var lateral=new[]{-1f,-0.45f,-0.18f,0f,0.18f,0.45f,1f};
		// The half-width narrows linearly from 9.4 at row -12 to 7.2 at row 22. At row 0 it is
		// about 8.62.
		var widths=rows.Select(row=>Mathf.Lerp(9.4f,7.2f,Mathf.Clamp01((row+12f)/34f))).ToArray();
		var heights=new float[rows.Length,lateral.Length];
		var routePoints=new List<Vector3>();
		for(int row=0;row<rows.Length;row++) {
			var z=rows[row];
			// Rows at or inside the entrance follow the descending access slope from the anchor
			// height.
			var height=-Mathf.Max(0f,z)*CaveExpansionPlan.AccessSlope;
			if(z<0f) {
				var support=anchor.position+rotation*new Vector3(0f,0f,z);
				// Outside rows instead follow the real terrain under the centre lane, lifted by
				// 0.03 so the apron sits just above it. Missing terrain is treated as a build
				// failure.
				if(!terrainCollider.Raycast(new Ray(support+Vector3.up*1200f,Vector3.down),out var supportHit,2400f))throw new InvalidOperationException("Entrance central lane has no original terrain support.");
				height=supportHit.point.y-anchor.position.y+0.03f;
			}
			for(int column=0;column<lateral.Length;column++) {
				var offset=widths[row]*lateral[column];
				var terrainY=height;
				// Only the two outermost columns (lateral ±1) get their own terrain sample. Inner
				// columns reuse the centre lane height.
				if(z<0f&&Mathf.Abs(lateral[column])>0.45f) {
					var terrainPoint=anchor.position+rotation*new Vector3(offset,0f,z);
					if(!terrainCollider.Raycast(new Ray(terrainPoint+Vector3.up*1200f,Vector3.down),out var terrainHit,2400f))throw new InvalidOperationException("Entrance apron has no original terrain support.");
					terrainY=terrainHit.point.y-anchor.position.y+0.03f;
				}
				heights[row,column]=terrainY;
			}
			// Centre-column points from z = -12 to 0 form the exterior route. Reversing them makes
			// the route start at the entrance and lead outward.
			if(z<=0f)routePoints.Add(anchor.position+rotation*new Vector3(0f,heights[row,3],z));
		}
		routePoints.Reverse();
		ExteriorRoutes[anchor]=routePoints;
		var mesh=BuildEntranceApronMesh(rows,lateral,widths,heights);
		var apron=new GameObject("Entrance Walkable Apron");
		apron.transform.SetParent(anchor,false);
		// Vertices are built in the ramp's local frame, where +z points inward, so the apron's
		// rotation is the entrance rotation.
		apron.transform.localRotation=rotation;
		int groundLayer=LayerMask.NameToLayer("Ground");
		if(groundLayer>=0)apron.layer=groundLayer;
		apron.AddComponent<MeshFilter>().sharedMesh=mesh;
		if(material!=null)apron.AddComponent<MeshRenderer>().sharedMaterial=material;
		// The collider is always added even when no renderer is, so the apron stays walkable
		// without a material.
		apron.AddComponent<MeshCollider>().sharedMesh=mesh;
	}

	static Mesh BuildEntranceApronMesh(float[] rows,float[] lateral,float[] widths,float[,] heights) {
		int columns=lateral.Length;
		// The top sheet occupies indices 0 to half-1 and the bottom sheet, 1.8 units lower,
		// occupies half onward. The 20×7 grid gives 280 vertices.
		int half=rows.Length*columns;
		var vertices=new Vector3[half*2];
		var uvs=new Vector2[vertices.Length];
		var triangles=new List<int>();
		for(int z=0;z<rows.Length;z++)
		for(int column=0;column<columns;column++) {
			int index=z*columns+column;
			vertices[index]=new Vector3(widths[z]*lateral[column],heights[z,column],rows[z]);
			vertices[index+half]=vertices[index]+Vector3.down*1.8f;
			// U maps lateral -1..1 to 0..1. V advances one unit per 8 units of length, so the
			// texture repeats along the ramp.
			uvs[index]=new Vector2((lateral[column]+1f)/2f,(rows[z]+12f)/8f);
			uvs[index+half]=uvs[index];
		}
		// Each quad becomes triangles a-c-b and a-d-c. Listing the corners in the opposite order
		// flips which way the face points.
		Action<int,int,int,int> quad=(a,b,c,d)=>{
			triangles.Add(a);triangles.Add(c);triangles.Add(b);
			triangles.Add(a);triangles.Add(d);triangles.Add(c);
		};
		for(int z=0;z<rows.Length-1;z++)
		for(int column=0;column<columns-1;column++) {
			int top=z*columns+column,right=top+1,below=right+columns,left=top+columns;
			quad(top,right,below,left);
			// The bottom sheet reuses the top's corners in reverse order so its faces point
			// downward.
			quad(top+half,left+half,below+half,right+half);
		}
		// The side walls join the top and bottom sheets along the first and last columns. The loop
		// below caps the first and last rows, closing the slab.
		for(int z=0;z<rows.Length-1;z++) {
			int edge=z*columns,below=edge+columns;
			quad(edge,below,below+half,edge+half);
			edge+=columns-1;below+=columns-1;
			quad(edge,edge+half,below+half,below);
		}
		for(int column=0;column<columns-1;column++) {
			quad(column,column+half,column+half+1,column+1);
			int edge=(rows.Length-1)*columns+column;
			quad(edge,edge+1,edge+half+1,edge+half);
		}
		var mesh=new Mesh{name="Natural Cave Entrance Ramp Visual Mesh",vertices=vertices,uv=uvs,triangles=triangles.ToArray()};
		// Vertices are shared between neighbouring quads, so the recalculated normals are smoothed
		// across the whole surface.
		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
		return mesh;
	}

	internal static IEnumerable<KeyValuePair<string,Vector3>> ExpansionVisualAuditPoints() {
		// The combat chamber is the last ChamberFloors entry and the first mining chamber is the
		// first. The 1.7 lift is eye height.
		if(ChamberFloors.Count>0)yield return new KeyValuePair<string,Vector3>("Connected Combat Chamber",ChamberFloors[ChamberFloors.Count-1]+Vector3.forward*6f+Vector3.up*1.7f);
		if(ChamberFloors.Count>0)yield return new KeyValuePair<string,Vector3>("Mining and Treasure Chamber",ChamberFloors[0]+Vector3.up*1.7f);
		foreach(var entrance in SurfaceEntrances.Where(entry=>entry!=null)) {
			var inward=new Vector3(-entrance.position.x,0f,-entrance.position.z).normalized;
			var outside=entrance.position-inward*8f;
			// When the entrance has a recorded exterior route, the outside viewpoint snaps to the
			// route point horizontally nearest the default spot 8 units outward.
			if(ExteriorRoutes.TryGetValue(entrance,out var route))outside=route.OrderBy(point=>HorizontalDistance(point,outside)).First();
			yield return new KeyValuePair<string,Vector3>(entrance.name+" outside",outside+Vector3.up*1.7f);
			yield return new KeyValuePair<string,Vector3>(entrance.name+" inside",entrance.position+inward*12f+Vector3.up*-4.4143057f);
			yield return new KeyValuePair<string,Vector3>(entrance.name+" overview",entrance.position-inward*32f+Vector3.up*14f);
		}
		foreach(var group in BuildResult.PathSamples.GroupBy(sample=>sample.Source)) {
			// Center the physical route, not its path-search endpoints.
			var middleSample=group.ElementAt(group.Count()/2);
			yield return new KeyValuePair<string,Vector3>(group.Key,middleSample.Floor+Vector3.up*1.7f);
		}
	}

	internal static Vector3 ExpansionVisualAuditTarget(string name,Vector3 eye) {
		// Only names built as entrance name plus a space match here, which is how
		// ExpansionVisualAuditPoints names its entrance views.
		var entrance=SurfaceEntrances.FirstOrDefault(value=>value!=null&&name.StartsWith(value.name+" ",StringComparison.Ordinal));
		if(entrance!=null) {
			if(name.EndsWith("overview",StringComparison.Ordinal))return entrance.position+Vector3.up*4f;
			var inward=new Vector3(-entrance.position.x,0f,-entrance.position.z).normalized;
			float distance=name.EndsWith("outside",StringComparison.Ordinal)?18:28;
			// The target follows the descending ramp, 18 units inward for outside views and 28 for
			// inside views, at eye height minus that distance times the access slope.
			return entrance.position+inward*distance+Vector3.up*(1.7f-distance*CaveExpansionPlan.AccessSlope);
		}
		// Project fixed directional targets for remaining corridor samples.
		var lookDirection=new Vector3(-eye.x,0f,-eye.z).normalized;
		if(lookDirection.sqrMagnitude<0.1f)lookDirection=Vector3.forward;
		return eye+lookDirection*15f-(name.Contains("Surface Access")?Vector3.up*7.6428823f:Vector3.zero);
	}

	static void BuildSharedNetwork(Transform root,List<Transform> entrances,Material material,List<OreSlotCandidate> oreSlots) {
		const float routeY=CaveExpansionPlan.FloorY;
		// The combat chamber is centred 9 above the route floor, so subtracting 9 again lands on
		// the floor where the encounter is placed.
		const float centerY=routeY+9f;
		var center=new Vector3(0f,centerY,0f);
		var centralOpenings=new List<CaveOpening>();
		var sceneSeed=GameManager.GetSeed()^0x51A7C3;
		for(int index=0;index<entrances.Count;index++) {
			var anchor=entrances[index].position;
			var inward=new Vector3(-anchor.x,0f,-anchor.z).normalized;
			float accessRun=CaveExpansionPlan.AccessRun(anchor.y);
			var surfaceStart=anchor+Vector3.up*5f;
			var accessEnd=anchor+inward*accessRun;
			// The access corridor always ends 5 above the route floor, which is half of its
			// 10-unit height. Its floor therefore meets the route floor whatever the entrance
			// height.
			accessEnd.y=routeY+5f;
			var galleryStart=accessEnd+inward*17f;galleryStart.y=routeY+8f;
			var galleryLane=galleryStart;galleryLane.y=routeY+7f;
			var galleryEnd=center;galleryEnd.y=galleryLane.y;
			var galleryDirection=(galleryEnd-galleryLane).normalized;
			// The mining chamber sits 17 units past the access end. It must stay at least 100
			// units from the centre, horizontally, to avoid the 40-radius combat chamber.
			if(HorizontalDistance(galleryStart,center)<100f)throw new InvalidOperationException("An entrance access route would overlap the central chamber.");
			CreateAccessCorridor(root,"Surface Access Route "+(index+1),surfaceStart,accessEnd,12f,10f,material,oreSlots);
			// The gallery starts 17 past the mining chamber centre and stops 38 short of the world
			// centre. The openings added to each chamber let the meshes join it.
			CreateCorridor(root,"Connected Gallery "+(index+1),galleryLane+galleryDirection*17f,galleryEnd-galleryDirection*38f,14f,14f,material,oreSlots,true);
			centralOpenings.Add(Opening(galleryEnd,-galleryDirection,14f,14f));
			var chamberCenter=galleryStart;
			var chamberOpenings=new List<CaveOpening>{
				Opening(new Vector3(chamberCenter.x,routeY+5f,chamberCenter.z),-inward,12f,10f),
				Opening(galleryLane,galleryDirection,14f,14f)
			};
			var chamberName=index==0?"Mining and Treasure Chamber 1":"Mining Chamber "+(index+1);
			CreateCavernMesh(root,chamberName,chamberCenter,19f,16f,chamberOpenings,material);
			ChamberFloors.Add(new Vector3(chamberCenter.x,routeY,chamberCenter.z));
			// Mixing (index+1)*7919 into the scene seed gives each chamber its own ore layout.
			AddCavernOreProbes(oreSlots,chamberCenter,19f,16f,sceneSeed^((index+1)*7919),18);
			CreateCaveLight(root,chamberName+" Light",chamberCenter-Vector3.up*5f,new Color(0.92f,0.55f,0.27f),42f,0.85f);
			var buriedStart=surfaceStart+inward*5f-Vector3.up*2.5476274f;
			var buriedEnd=surfaceStart+inward*24f-Vector3.up*12.228611f;
			CreateTunnelMesh(root,"Entrance Buried Visual Collar "+(index+1),buriedStart,buriedEnd,15.5f,12.5f,material,false,false,false);
		}
		CreateCavernMesh(root,"Connected Combat Chamber",center,40f,18f,centralOpenings,material);
		ChamberFloors.Add(new Vector3(center.x,routeY,center.z));
		AddCavernOreProbes(oreSlots,center,40f,18f,sceneSeed^0x421D,28);
		CreateCaveLight(root,"Combat Chamber Light",center-Vector3.up*6f,new Color(0.94f,0.48f,0.21f),46f,1.05f);
		var golitah=root.gameObject.AddComponent<CaveGolitahEncounter>();
		golitah.Initialize(center-Vector3.up*9f);
	}

	static void AddTreasureChambers(Transform root,List<Cave> nativeCaves) {
		var chestTemplate=nativeCaves.Select(cave=>cave.chestSpawner).FirstOrDefault(value=>value!=null&&value.chest!=null&&value.lootTables!=null&&value.lootTables.Any(table=>table!=null&&table.table!=null&&table.weight>0f));
		if(chestTemplate==null)throw new InvalidOperationException("No native loot chest template is available.");
		// Every chamber except the last, which is the combat chamber, gets one chest.
		for(int index=0;index<ChamberFloors.Count-1;index++) {
			var chamber=ChamberFloors[index];
			var outward=new Vector3(chamber.x,0f,chamber.z).normalized;
			// Lateral is horizontal and perpendicular to the chamber's outward direction. The
			// chest sits 10 units sideways, facing back toward the chamber centre.
			var lateral=Vector3.Cross(Vector3.up,outward);
			var requested=chamber+lateral*10f;
			if(!CaveGeometryValidation.TryFloor(root,requested,out var floor,false))throw new InvalidOperationException("Treasure chest floor is unavailable.");
			// Addition binds tighter than XOR here, so the seed is the game seed XOR (0x42005 +
			// index*7919). The same generator then picks the table and rolls the loot, so the
			// order of these calls fixes the result.
			var lootRandom=new ConsistentRandom(GameManager.GetSeed()^unchecked((int)0x42005u)+index*7919);
			var activeTables=chestTemplate.lootTables.Where(value=>value!=null&&value.table!=null&&value.weight>0f).ToArray();
			var lootTable=chestTemplate.FindLootTable(activeTables,activeTables.Sum(value=>value.weight),lootRandom);
			var owner=new GameObject("Connected Cave Treasure Owner "+(index+1));owner.transform.SetParent(root);
			var chestObject=UnityEngine.Object.Instantiate(chestTemplate.chest,floor+Vector3.up*0.08f,Quaternion.LookRotation(-lateral),owner.transform);
			chestObject.name="Connected Cave Treasure "+(index+1);
			var chest=chestObject.GetComponentInChildren<Chest>(true);
			if(chest==null)throw new InvalidOperationException("Cave treasure prefab has no native container.");
			int propId=CaveExpansionPlan.StableId(3,index);
			// StableId(3, index) gives the same ID each build. It is checked against the chest and
			// resource registries before each registration so that no existing entry is
			// overwritten.
			if(ChestManager.Instance.chests.ContainsKey(propId))throw new InvalidOperationException("Cave treasure ID collides with an existing container.");
			ChestManager.Instance.AddChest(chest,propId);
			OwnedChestIds.Add(propId);
			if(ResourceManager.Instance.list.ContainsKey(propId))throw new InvalidOperationException("Cave treasure ID collides with a resource.");
			ResourceManager.Instance.AddObject(propId,chestObject);
			// Giving every Hitable in the prefab the same ID ties hits on any part of it to this
			// chest.
			foreach(var hitable in chestObject.GetComponentsInChildren<Hitable>(true))hitable.SetId(propId);
			chest.InitChest(lootTable.GetLoot(lootRandom),lootRandom);
		}
	}

	static void AddCavernOreProbes(List<OreSlotCandidate> slots,Vector3 center,float radius,float height,int seed,int count) {
		var angle=Noise01(0,318,seed)*Mathf.PI*2f;
		for(int index=0;index<count;index++) {
			// Each probe turns by the same 2.3999631-radian step from a seeded start angle,
			// spreading probes around the wall.
			var probeAngle=angle+index*2.3999631f;
			var horizontal=new Vector3(Mathf.Cos(probeAngle),0f,Mathf.Sin(probeAngle));
			// A wall probe faces outward at 0.62 of the radius and a floor probe faces down at
			// 0.65. In a mining chamber (radius 19, height 16, centre 8 above the floor) they sit
			// 11.78 and 12.35 out, at 1.5 and 1.1 above the floor.
			AddOreProbe(slots,center+horizontal*(radius*0.62f)-Vector3.up*(height*0.5f-1.5f),horizontal,CaveSurfaceKind.Wall);
			AddOreProbe(slots,center+horizontal*(radius*0.65f)-Vector3.up*(height*0.5f-1.1f),Vector3.down,CaveSurfaceKind.Floor);
		}
	}
	
	static Vector3 SelectSharedCavernPosition(List<Vector3> endpoints,float y,int seed) {
		var average=endpoints.Aggregate(Vector3.zero,(sum,point)=>sum+point)/Mathf.Max(1,endpoints.Count);average.y=y;
		// An empty list divides by 1, giving the origin with infinite clearance, so no candidate
		// can replace it.
		var candidate=average;var bestClearance=endpoints.Count==0?float.PositiveInfinity:endpoints.Min(point=>HorizontalDistance(point,average));
		var foundationAngle=Noise01(11,91,seed)*Mathf.PI*2f;
		// Evaluate several shared, deterministic offsets and keep the one with the most clearance.
		for(int ring=0;ring<18;ring++) {
			var angle=foundationAngle+ring*2.3999631f;
			// Ring offsets cycle through 105, 133, 161 and 189 units from the average.
			var offset=105f+(ring%4)*28f;
			var candidateCenter=average+new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle))*offset;
			var clearance=endpoints.Count==0?float.PositiveInfinity:endpoints.Min(point=>HorizontalDistance(point,candidateCenter));
			if(clearance>bestClearance){candidate=candidateCenter;bestClearance=clearance;}
			// The search stops at the first ring with at least 88 clearance, but it still returns
			// the best candidate found so far.
			if(clearance>=88f)break;
		}
		return candidate;
	}

	static float EdgeWidth(int edgeIndex,int networkSeed)=>13.5f+Noise01(edgeIndex,80,networkSeed)*2f;

	static CaveOpening Opening(Vector3 origin,Vector3 direction,float width,float height) =>
		new(){AxisOrigin=origin,Direction=direction.sqrMagnitude>0.001f?direction.normalized:Vector3.forward,Width=width,Height=height};

	static void CreateAccessCorridor(Transform root,string name,Vector3 start,Vector3 end,float width,float height,Material material,List<OreSlotCandidate> oreSlots) {
		var flatDelta=new Vector3(end.x-start.x,0f,end.z-start.z);float distance=flatDelta.magnitude;
		if(distance<=48f)throw new InvalidOperationException("Cave access route has insufficient slope transition length.");
		// Points are spaced about 4 units apart. A 100-unit run gives 26 points.
		int count=Mathf.Max(3,Mathf.CeilToInt(distance/4f)+1);
		var points=new Vector3[count];
		for(int index=0;index<count;index++) {
			float run=distance*index/(count-1);
			points[index]=start+flatDelta.normalized*run;
			// AccessFloor computes the floor height along the run, and adding half the height
			// turns it into the tunnel axis.
			points[index].y=CaveExpansionPlan.AccessFloor(start.y-height*0.5f,distance,run)+height*0.5f;
		}
		// The ends are reset to the exact inputs so the corridor meets the entrance and the route
		// floor precisely.
		points[0]=start;points[points.Length-1]=end;
		CreateCurvedTunnelMesh(root,name,points,width,height,material,oreSlots);
	}

	static Vector3[] BuildSculptedCenterline(Vector3 start,Vector3 end,float width,int seed) {
		// Points are spaced about 6 units apart along the straight line, with at least 3. A
		// 30-unit span gives 6 points.
		var distance=Vector3.Distance(start,end);int count=Mathf.Max(3,Mathf.CeilToInt(distance/6f)+1);
		var points=new Vector3[count];
		for(int index=0;index<count;index++)points[index]=Vector3.Lerp(start,end,index/(float)(count-1));
		points[0]=start;points[points.Length-1]=end;return points;
	}
}
}
