/*
 * Rebuilds a readable single-submesh mesh with the rectangles' areas cut out of it, with each
 * rectangle given in the world XZ plane. Each triangle is moved to world space through frame and
 * then clipped one half-plane at a time against every rectangle it overlaps. The pieces left
 * outside all rectangles are moved back to local space and fan-triangulated into a new mesh. UVs
 * and colours are interpolated along cut edges; when a vertex has none, it gets zero UVs and
 * white.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace MuckReforged {
internal static class CaveWaterSurfaceClip {
 private struct Vertex { internal Vector3 Position; internal Vector2 Uv; internal Color Color; internal static Vertex Lerp(Vertex a,Vertex b,float t){return new Vertex{Position=Vector3.Lerp(a.Position,b.Position,t),Uv=Vector2.Lerp(a.Uv,b.Uv,t),Color=Color.Lerp(a.Color,b.Color,t)};}}
 internal static Mesh Cut(Mesh source, Transform frame, IList<Rect> windows){
  if(source==null||!source.isReadable||source.subMeshCount!=1)return null;
  var vertices=source.vertices; var uv=source.uv; var colors=source.colors; var triangles=source.triangles;
  var output=new List<Vector3>(); var uvs=new List<Vector2>(); var outColors=new List<Color>(); var indices=new List<int>();
  for(int i=0;i<triangles.Length;i+=3){
   var triangle=new List<Vertex>();
   for(int j=0;j<3;j++){int index=triangles[i+j];triangle.Add(new Vertex{Position=frame.TransformPoint(vertices[index]),Uv=index<uv.Length?uv[index]:Vector2.zero,Color=index<colors.Length?colors[index]:Color.white});}
   var pieces=new List<List<Vertex>>{triangle};
   foreach(var window in windows){
    float xMin=float.MaxValue,xMax=float.MinValue,zMin=float.MaxValue,zMax=float.MinValue;
    foreach(var v in triangle){xMin=Math.Min(xMin,v.Position.x);xMax=Math.Max(xMax,v.Position.x);zMin=Math.Min(zMin,v.Position.z);zMax=Math.Max(zMax,v.Position.z);}
    // The rectangle's y range is compared with world z. Overlap is tested against the original
    // triangle's bounds, and a triangle that only touches an edge is skipped.
    if(xMax<=window.xMin||xMin>=window.xMax||zMax<=window.yMin||zMin>=window.yMax)continue;
    var next=new List<List<Vertex>>();
    foreach(var poly in pieces){
     var outside=poly;
     // Each side peels off the part lying beyond that edge and keeps it, then continues with the
     // rest; after four sides the rest is the part inside the rectangle, and it is dropped.
     for(int side=0;side<4&&outside.Count>=3;side++){
      var inserted=HalfPlane(outside,window,side,false); if(inserted.Count>=3)next.Add(inserted);
      outside=HalfPlane(outside,window,side,true);
     }
    }
    pieces=next;
   }
   foreach(var piece in pieces){
    int start=output.Count;
    foreach(var v in piece){output.Add(frame.InverseTransformPoint(v.Position));uvs.Add(v.Uv);outColors.Add(v.Color);}
    // The pieces come from clipping a triangle by half-planes, so they stay convex and a fan
    // works; a 5-vertex piece gives 3 triangles.
    for(int k=1;k<piece.Count-1;k++){indices.Add(start);indices.Add(start+k);indices.Add(start+k+1);}
   }
  }
  // 32-bit indices let the split mesh exceed 65535 vertices.
  var result=new Mesh{name="Cave Dry-Land Water Apertures",indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};
  result.SetVertices(output);result.SetUVs(0,uvs);if(colors.Length==vertices.Length)result.SetColors(outColors);result.SetTriangles(indices,0);result.RecalculateNormals();result.RecalculateBounds();return result;
 }
 /// <summary>
 /// Positive on the rectangle's side of the chosen edge: with x=3 and xMin=1, side 0 gives 2.
 /// </summary>
 private static float Distance(Vertex p,Rect r,int side){return side==0?p.Position.x-r.xMin:side==1?r.xMax-p.Position.x:side==2?p.Position.z-r.yMin:r.yMax-p.Position.z;}
 private static List<Vertex> HalfPlane(List<Vertex> source,Rect rectangle,int side,bool inside){
  var result=new List<Vertex>(); var prev=source[source.Count-1]; float prevD=Distance(prev,rectangle,side); bool prevInside=inside?prevD>=0:prevD<=0;
  // The crossing point is at t=prevD/(prevD-d); for prevD=2, d=-1 that is 2/3. Its denominator
  // cannot be zero, since a change of side means d differs from prevD.
  foreach(var curr in source){float d=Distance(curr,rectangle,side);bool isInside=inside?d>=0:d<=0;if(isInside!=prevInside)result.Add(Vertex.Lerp(prev,curr,prevD/(prevD-d)));if(isInside)result.Add(curr);prev=curr;prevD=d;prevInside=isInside;}
  return result;
 }
}
}
