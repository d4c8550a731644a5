/*
 * Pure numeric helpers for planning cave expansions, with no Unity types. They compute ore budgets
 * and collision-free ids, test rays against triangles, spread entrance candidates around a circle,
 * shape the descending access ramp from surface to cave floor, and check that every navigation
 * node can be reached from an exit.
 */
using System; using System.Collections.Generic;
namespace MuckReforged
{
    internal static class CaveExpansionPlan
    {
        internal readonly struct Point
        {
            internal readonly float X,Y,Z; internal Point(float x,float y,float z){X=x;Y=y;Z=z;}
        }
        internal const float FloorY = -102f, AccessHeight = 10f, AccessSlope = 0.5095255f, TransitionRun = 48f;
        internal const int CandidateLimit = 768, OreNodesPerEntrance = 60;
        internal static int OreBudget(int count, int density) {
            if (count < 0 || count > 6 || density < 50 || density > 150) throw new ArgumentOutOfRangeException(nameof(count));
            // For example, 3 entrances at density 100 give 60*3*100/100 = 180 nodes, and 2 at
            // density 50 give 60.
            return OreNodesPerEntrance * count * density / 100;
        }
        internal static int StableId(int domain, int ordinal) {
            if (domain < 1 || domain > 3 || ordinal < 0 || ordinal >= 4096) throw new ArgumentOutOfRangeException(nameof(ordinal));
            // Because the ordinal stays below 4096, each domain keeps its own block; domain 2,
            // ordinal 5 gives 0x53002005.
            return 0x53000000 + domain * 0x1000 + ordinal;
        }
        internal static bool RayTriangle(Point origin,Point direction,Point a,Point b,Point c,float range,out float distance) {
            distance=0f;
            double ex=b.X-a.X,ey=b.Y-a.Y,ez=b.Z-a.Z,tx=c.X-a.X,ty=c.Y-a.Y,tz=c.Z-a.Z;
            double px=direction.Y*tz-direction.Z*ty,py=direction.Z*tx-direction.X*tz,pz=direction.X*ty-direction.Y*tx;
            // Uses Möller–Trumbore. A determinant near zero means the ray runs parallel to the
            // triangle's plane.
            double det=ex*px+ey*py+ez*pz; if(Math.Abs(det)<1e-8)return false;
            double rx=origin.X-a.X,ry=origin.Y-a.Y,rz=origin.Z-a.Z,u=(rx*px+ry*py+rz*pz)/det;
            // u and v are barycentric coordinates, so the hit lies inside the triangle only while
            // both are non-negative and their sum is at most 1.
            if(u<0||u>1)return false; double qx=ry*ez-rz*ey,qy=rz*ex-rx*ez,qz=rx*ey-ry*ex;
            double v=(direction.X*qx+direction.Y*qy+direction.Z*qz)/det;
            if(v<0||u+v>1)return false; distance=(float)((tx*qx+ty*qy+tz*qz)/det);
            // Hits closer than 0.05 are rejected, which ignores the surface the ray starts on.
            return IsFinite(distance)&&distance>.05f&&distance<=range;
        }
        internal static bool Requested(int version,bool enabled,int count){return version>=1 && version<=3 && enabled && count>0 && count<=6;}
        /// <summary>
        /// Successive attempts step by roughly the golden angle so candidates spread evenly. A
        /// negative seed is cast to uint before the modulo.
        /// </summary>
        internal static double CandidateAngle(int seed,int attempt){unchecked{return((uint)seed%360+attempt*137.50776405003785)*Math.PI/180.0;}}
        /// <summary>
        /// The radius factor cycles through .42, .485, .55 and .615 every four attempts.
        /// </summary>
        internal static double CandidateRadius(float radius,int attempt){return radius*(.42+(attempt%4)*.065);}
        /// <summary>
        /// At a surface height of 0 the drop is 102, giving a run of about 200.19 + 24 ≈ 224.19.
        /// </summary>
        internal static float AccessRun(float surfaceY) { return (surfaceY-FloorY)/AccessSlope+24f; }
        internal static float AccessFloor(float surfaceY,float run,float distance) {
            distance=Math.Max(0f,Math.Min(run,distance));
            // The early slope equals AccessSlope when run comes from AccessRun. The final 48 units
            // form the easing section.
            float early=(surfaceY-FloorY)/(run-24f), clothoid=run-TransitionRun;
            if(distance<=clothoid)return surfaceY-early*distance;
            float t=(distance-clothoid)/TransitionRun;
            // Over the easing section the slope falls linearly from early to zero. At t = 1 the
            // total drop is early*(run-24), so the ramp ends exactly at FloorY.
            return surfaceY-early*clothoid-early*TransitionRun*(t-t*t*.5f);
        }
        internal static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Uses a breadth-first search from every exit. An empty graph, an out-of-range index or
        /// any unseen node makes the result false, and so does an empty exit list.
        /// </summary>
        internal static bool AllReachable(IList<int>[] edges,IEnumerable<int> exits) {
            if(edges==null||edges.Length==0)return false; var seen=new bool[edges.Length]; var q=new Queue<int>();
            foreach(int entrance in exits){if(entrance<0||entrance>=edges.Length)return false;if(!seen[entrance]){seen[entrance]=true;q.Enqueue(entrance);}}
            while(q.Count>0) foreach(int next in edges[q.Dequeue()]){ if(next<0||next>=edges.Length)return false; if(!seen[next]){seen[next]=true;q.Enqueue(next);} }
            return Array.TrueForAll(seen,value=>value);
        }
    }
}
