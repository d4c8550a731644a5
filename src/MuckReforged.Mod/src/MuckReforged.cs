/*
 * Draws weather particles around the main camera, replaces how the map colour texture is built
 * from a height map, and gives mobs armoured or variant looks and stat boosts. VisWeather samples
 * biome weights four times a second, fades an intensity toward a target and writes every particle
 * as a camera-facing quad into one shared mesh. Its mesh, materials and texture are static and
 * built once by Setup, and ResetAll drops them so the next Update rebuilds them. ContentVariants
 * picks variants from a hash of mob id and name plus the current day, so a given mob on a given
 * day always gets the same outcome.
 */
using System;
using System.Xml.Serialization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MuckReforged
{
    // ---------- Local-only visible weather particles ----------
    internal sealed class VisWeather : MonoBehaviour
    {
        private const int Max=220,None=0,Snowfall=1,Embers=2,Fireflies=3;
        private readonly Vector3[] position=new Vector3[Max],velocity=new Vector3[Max];
        private readonly float[] phase=new float[Max],size=new float[Max];
        /// <summary>
        /// Each particle owns four vertices and four colours, so particle i uses slots i*4 to
        /// i*4+3.
        /// </summary>
        private readonly Vector3[] vertices=new Vector3[Max*4];private readonly Color[] colors=new Color[Max*4];
        /// <summary>
        /// The fixed seed makes spawn positions repeat in the same sequence every run.
        /// </summary>
        private readonly System.Random random=new System.Random(7411);
        /// <summary>
        /// A null holder means the shared assets must be built again by Setup.
        /// </summary>
        private static GameObject holder;private static Mesh mesh;private static Material normal,additive;private static Texture2D dot;
        private MeshRenderer meshRenderer;private int kind,active;private float intensity,target,nextSample;
        private float R(float min,float max){return min+(float)random.NextDouble()*(max-min);}
        private void Setup()
        {
            if(holder!=null)return;
            // Clears any leftover assets before rebuilding, so a retry after a failed build does
            // not keep old objects alive.
            DestroyAssets();
            dot=new Texture2D(32,32,TextureFormat.RGBA32,false){name="Vis Weather Dot"};dot.wrapMode=TextureWrapMode.Clamp;dot.filterMode=FilterMode.Bilinear;
            Color[] pixels=new Color[1024];
            // Alpha falls off radially: at the centre d=0 gives 1; at d=0.5 it is 0.75*0.9=0.675;
            // at d=1 it reaches 0.
            for(int y=0;y<32;y++)for(int x=0;x<32;x++){float d=new Vector2(x-15.5f,y-15.5f).magnitude/15.5f;float a=Mathf.Clamp01(1-d*d)*Mathf.Clamp01(1.4f-d);pixels[y*32+x]=new Color(1,1,1,a);}
            dot.SetPixels(pixels);dot.Apply(false,true);
            var basic=Shader.Find("Sprites/Default");
            var add=Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive") ?? basic;
            // Without the basic shader holder stays null, so Setup is tried again on the next
            // Update.
            if(basic==null)return;
            normal=new Material(basic){name="Vis Weather Snow",mainTexture=dot,renderQueue=3100};
            additive=new Material(add){name="Vis Weather Glow",mainTexture=dot,renderQueue=3100};
            mesh=new Mesh{name="Vis Weather Particles"};mesh.MarkDynamic();
            var uv=new Vector2[Max*4];var indices=new int[Max*6];
            // Each quad is split into two triangles (0,2,1) and (0,3,2), with UVs covering the
            // whole dot texture.
            for(int i=0;i<Max;i++){uv[i*4]=new Vector2(0,0);uv[i*4+1]=new Vector2(1,0);uv[i*4+2]=new Vector2(1,1);uv[i*4+3]=new Vector2(0,1);indices[i*6]=i*4;indices[i*6+1]=i*4+2;indices[i*6+2]=i*4+1;indices[i*6+3]=i*4;indices[i*6+4]=i*4+3;indices[i*6+5]=i*4+2;}
            // The huge bounds keep the mesh from being culled, since its vertices are world
            // positions that follow the camera.
            mesh.vertices=vertices;mesh.uv=uv;mesh.colors=colors;mesh.triangles=indices;mesh.bounds=new Bounds(Vector3.zero,Vector3.one*100000);
            holder=new GameObject("Vis Local Weather Particles");holder.AddComponent<MeshFilter>().sharedMesh=mesh;meshRenderer=holder.AddComponent<MeshRenderer>();meshRenderer.sharedMaterial=normal;meshRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;meshRenderer.receiveShadows=false;holder.SetActive(false);
        }
        private void Update()
        {
            if(!Plugin.Settings.AmbientWeatherParticles.Value||!BiomeExpansion.Built||GameManager.state!= GameManager.GameState.Playing){if(holder!=null)holder.SetActive(false);return;}
            Camera cam=Camera.main;if(cam==null)return;
            try
            {
                Setup();if(holder==null)return;
                // After ResetAll the destroyed renderer compares equal to null, so it is fetched
                // again from the new holder.
                if(meshRenderer==null)meshRenderer=holder.GetComponent<MeshRenderer>();
                Vector3 eye=cam.transform.position;
                // Uses unscaled time so sampling stays at four times per second whatever the time
                // scale.
                if(Time.unscaledTime>=nextSample){nextSample=Time.unscaledTime+.25f;Sample(eye);}
                // Intensity moves 0.5 per second, so a full fade from 0 to 1 takes two seconds.
                intensity=Mathf.MoveTowards(intensity,target,Time.deltaTime*.5f);
                if(intensity<=.01f||kind==None){holder.SetActive(false);return;}
                holder.SetActive(true);Simulate(cam,eye);
            }
            catch(Exception ex){enabled=false;if(holder!=null)holder.SetActive(false);Plugin.Log.LogWarning("Local weather particles disabled: "+ex.Message);}
        }
        private void Sample(Vector3 eye)
        {
            bool underground=CaveNetwork.IsInside(eye)||(World.Instance?.water!=null&&eye.y<World.Instance.water.position.y);
            Vector4 w=BiomeColorBlend.Weights(eye);int next=None;float strength=0;
            // Snow wins when y is the largest of y, z and w and above 0.20; embers need w at least
            // z and above 0.25; fireflies need z above 0.30 and night.
            if(!underground){if(w.y>=w.z&&w.y>=w.w&&w.y>.20f){next=Snowfall;strength=w.y;}else if(w.w>=w.z&&w.w>.25f){next=Embers;strength=w.w;}else if(w.z>.30f&&VisLighting.Night){next=Fireflies;strength=w.z;}}
            if(next!=kind)
            {
                // A visible effect fades out first; the switch happens on a later sample once
                // intensity is 0.02 or less.
                if(intensity>.02f&&kind!=None){target=0;return;}
                // New particles spawn anywhere in the volume so the new effect starts already
                // spread out.
                kind=next;intensity=0;for(int i=0;i<Max;i++)Spawn(i,eye,true);
                if(meshRenderer!=null)meshRenderer.sharedMaterial=kind==Snowfall?normal:additive;
            }
            // Strength 0.20 maps to target 0 and 0.70 to 1; for example 0.45 gives 0.5. Snow may
            // use all 220 slots, embers 90, fireflies 45.
            target=Mathf.Clamp01((strength-.20f)/.50f);active=kind==Snowfall?Max:kind==Embers?90:kind==Fireflies?45:0;
        }
        private void Spawn(int i,Vector3 eye,bool anywhere)
        {
            phase[i]=R(0,100);
            // Respawns put snow in a band 9 to 12 above the eye and embers 3 to 6 below it, so
            // they drift through the view.
            if(kind==Snowfall){position[i]=eye+new Vector3(R(-16,16),anywhere?R(-6,12):R(9,12),R(-16,16));velocity[i]=new Vector3(R(-.25f,.25f),R(-2.1f,-1.2f),R(-.25f,.25f));size[i]=R(.05f,.10f);}
            else if(kind==Embers){position[i]=eye+new Vector3(R(-14,14),anywhere?R(-5,8):R(-6,-3),R(-14,14));velocity[i]=new Vector3(R(-.2f,.2f),R(.6f,1.5f),R(-.2f,.2f));size[i]=R(.04f,.08f);}
            else{position[i]=eye+new Vector3(R(-12,12),R(-2.5f,3.5f),R(-12,12));velocity[i]=new Vector3(R(-.3f,.3f),R(-.1f,.1f),R(-.3f,.3f));size[i]=R(.06f,.10f);}
        }
        private void Simulate(Camera camera,Vector3 eye)
        {
            // dt is capped at 0.1 so a frame hitch does not fling particles. With embers at
            // intensity 0.5, limit is round(90*0.5)=45.
            float dt=Mathf.Min(Time.deltaTime,.1f);float now=Time.time;Vector3 right=camera.transform.right,up=camera.transform.up;float light=VisLighting.Light();int limit=Mathf.RoundToInt(active*intensity);
            for(int i=0;i<Max;i++)
            {
                // Unused slots collapse to the eye point, giving zero-area quads that draw
                // nothing.
                int v=i*4;if(i>=limit){vertices[v]=vertices[v+1]=vertices[v+2]=vertices[v+3]=eye;continue;}
                Vector3 wind=kind==Snowfall?new Vector3(Mathf.Sin(now*.9f+phase[i])*.35f,0,Mathf.Cos(now*.7f+phase[i])*.35f):kind==Embers?new Vector3(Mathf.Sin(now*2.3f+phase[i])*.30f,0,Mathf.Cos(now*1.9f+phase[i])*.30f):new Vector3(Mathf.Sin(now*.6f+phase[i])*.5f,Mathf.Sin(now*1.1f+phase[i]*2)*.25f,Mathf.Cos(now*.5f+phase[i])*.5f);
                // A particle beyond 17 sideways, 8 below or 13 above the eye respawns, and every
                // spawn range lies inside this box.
                position[i]+=(velocity[i]+wind)*dt;Vector3 relative=position[i]-eye;if(Mathf.Abs(relative.x)>17||Mathf.Abs(relative.z)>17||relative.y<-8||relative.y>13)Spawn(i,eye,false);
                Color color;
                // Snow is shaded by the light level, embers flicker in green and alpha, and
                // fireflies pulse their alpha.
                if(kind==Snowfall)color=new Color(light,light,Mathf.Min(1,light*1.04f),.85f);
                else if(kind==Embers)color=new Color(1,.42f+.20f*Mathf.Sin(now*7+phase[i]),.08f,.75f+.25f*Mathf.Sin(now*11+phase[i]));
                else color=new Color(.72f,1,.32f,Mathf.Clamp01(.5f+.5f*Mathf.Sin(now*2.2f+phase[i])));
                Vector3 c=position[i],r=right*size[i],u=up*size[i];
                // Corners are offset along the camera's right and up axes, so each quad faces the
                // camera and is 2*size wide.
                vertices[v]=c-r-u;vertices[v+1]=c+r-u;vertices[v+2]=c+r+u;vertices[v+3]=c-r+u;
                colors[v]=colors[v+1]=colors[v+2]=colors[v+3]=color;
            }
            // Assigning the arrays again pushes the new vertex positions and colours to the mesh.
            mesh.vertices=vertices;mesh.colors=colors;
        }
        internal static void ResetAll(){if(holder!=null)UnityEngine.Object.Destroy(holder);holder=null;DestroyAssets();}
        private static void DestroyAssets(){if(mesh!=null)UnityEngine.Object.Destroy(mesh);if(normal!=null)UnityEngine.Object.Destroy(normal);if(additive!=null)UnityEngine.Object.Destroy(additive);if(dot!=null)UnityEngine.Object.Destroy(dot);holder=null;mesh=null;additive=null;normal=null;dot=null;}
    }

    [HarmonyPatch(typeof(TextureGenerator),"ColorTextureFromHeightMap")]
    internal static class ExpandedMapTexturePatch
    {
        private static bool Prefix(float[,] heightMap,TextureData textureData,ref Texture2D __result)
        {
            // Returning true runs the original method when there is no height map or no layers.
            if(heightMap==null||textureData?.layers==null||textureData.layers.Length==0)return true;
            int width=heightMap.GetLength(0),height=heightMap.GetLength(1);Color[] colors=new Color[width*height];
            // Rows are flipped: output row 0 reads source column index height-1, so the image is
            // written top-down.
            for(int row=0;row<height;row++){int src=height-1-row;for(int column=0;column<width;column++)colors[row*width+column]=TextureGenerator.GetColor(heightMap[column,src],textureData);}
            // Returning false skips the original method and keeps this texture.
            __result=TextureGenerator.textureFromColorMap(colors,width,height);return false;
        }
    }

    internal static class ContentVariants
    {
        internal static void Apply(Mob mob)
        {
            if(!Plugin.Settings.EnableContentVariants.Value||mob==null||mob.mobType==null)return;
            if(mob.GetComponent<VariantVisual>()!=null||mob.GetComponent<ReforgedMobVisual>()!=null)return;
            // Day is 0 when there is no GameManager; the lower-cased name and the id feed the
            // stable hash.
            int day=GameManager.instance!=null?GameManager.instance.currentDay:0;string name=(mob.mobType.name??mob.name).ToLowerInvariant();uint hash=StableHash(mob.id,name);
            // The armour chance in percent is min(32, 14+2*day): 16 on day 1, 32 from day 9.
            if(!mob.mobType.boss&&ArmoredMobVisual.Supports(mob)&&day>=1&&hash%100<Mathf.Min(32,14+day*2))
            {
                // Tier 3 needs day 8 and the low two hash bits clear, tier 2 day 4 and the low bit
                // clear; the multiplier becomes at least 1.08, 1.16 or 1.24.
                int tier=day>=8&&(hash&3)==0?3:day>=4&&(hash&1)==0?2:1;mob.multiplier=Mathf.Max(mob.multiplier,1+tier*.08f);
                mob.gameObject.AddComponent<ArmoredMobVisual>().Initialize(tier);
            }
            // Passive mobs can still get armour above but never a variant.
            if(mob.mobType.behaviour==MobType.MobBehaviour.Passive)return;
            VariantKind kind=Select(name,hash,day,mob.mobType.boss);if(kind==VariantKind.None)return;
            float damage=1,speed=1;Color clothing=Color.white;
            switch(kind)
            {
                case VariantKind.GoblinShaman:damage=1.25f;speed=.92f;clothing=new Color(.55f,.8f,1);break;
                case VariantKind.GoblinRider:damage=1.35f;speed=1.2f;clothing=new Color(.75f,.55f,.35f);break;
                case VariantKind.AlphaWolf:damage=1.4f;speed=1.14f;clothing=new Color(1,.38f,.3f);break;
                case VariantKind.CrystalGolem:damage=1.55f;speed=.88f;clothing=new Color(.35f,.9f,1);break;
                case VariantKind.ForestDeer:speed=1.28f;clothing=new Color(.58f,.36f,.2f);break;
                case VariantKind.WildBoar:damage=1.2f;speed=1.08f;clothing=new Color(.42f,.28f,.2f);break;
                case VariantKind.EclipseBoss:damage=1.3f;speed=1.08f;clothing=new Color(.62f,.3f,.95f);break;
            }
            // Max keeps a higher armour multiplier from being lowered by a weaker variant.
            mob.multiplier=Mathf.Max(mob.multiplier,damage);mob.gameObject.AddComponent<VariantVisual>().Initialize(kind,clothing,speed);
        }
        private static VariantKind Select(string name,uint hash,int day,bool boss)
        {
            // Checks run in order and the first match wins, so a boss that qualifies never gets a
            // name-based variant.
            if(boss&&day>=8&&hash%3==0)return VariantKind.EclipseBoss;
            if(name.Contains("dino")&&day>=2&&hash%9==0)return VariantKind.GoblinRider;
            if(name.Contains("goblin")&&day>=3&&hash%8==0)return VariantKind.GoblinShaman;
            if(name.Contains("wolf")&&day>=2&&hash%7==0)return VariantKind.AlphaWolf;
            if((name.Contains("golem")||name.Contains("chunk"))&&day>=4&&hash%8==0)return VariantKind.CrystalGolem;
            // Cow and bull variants have no day requirement.
            if(name.Contains("cow")&&hash%13==0)return VariantKind.ForestDeer;
            if(name.Contains("bull")&&hash%11==0)return VariantKind.WildBoar;
            return VariantKind.None;
        }
        /// <summary>
        /// FNV-1a over the id as one value, then each character; unchecked lets the multiplications
        /// wrap.
        /// </summary>
        private static uint StableHash(int id,string value){unchecked{uint h=2166136261;h=(h^(uint)id)*16777619;foreach(char c in value)h=(h^c)*16777619;return h;}}
    }
}
