// Stand-in for the Muck game: the in-game map and its markers.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class Map : MonoBehaviour
{
    public enum MarkerType { Player, Ping, Trader, TEAM, small }
    public partial class MapMarker
    {
        public Transform worldObject, marker;
        public MarkerType type;
    }
    public static Map Instance;
    public bool active;
    public GameObject mapMarkerPrefab;
    public Material mapTextureMaterial;
    public RawImage mapRender;
    public List<MapMarker> mapMarkers = new List<MapMarker>();
    void Awake() => Instance = this;
    public void GenerateMap() { }
    void UpdateMap()
    {
        foreach (MapMarker m in mapMarkers)
            if (m.marker != null && m.worldObject != null) m.marker.localPosition = WorldPositionToMap(m.worldObject.position);
    }
    Vector3 WorldPositionToMap(Vector3 pos) => new Vector3(pos.x, pos.z, 0f);
    public MapMarker AddMarker(Transform worldObject, MarkerType type, Texture texture, Color color, string name, float size)
    {
        GameObject go = mapMarkerPrefab != null ? Instantiate(mapMarkerPrefab) : new GameObject(name);
        var image = go.GetComponent<RawImage>();
        if (image != null) { if (texture != null) image.texture = texture; image.color = color; }
        var label = go.GetComponentInChildren<TMPro.TextMeshProUGUI>();
        if (label != null && name != "") label.text = name;
        go.transform.localScale *= size;
        var m = new MapMarker { worldObject = worldObject, type = type, marker = go.transform };
        mapMarkers.Add(m);
        return m;
    }
    public void RemoveMarker(MapMarker marker)
    {
        mapMarkers.Remove(marker);
        if (marker?.marker != null) Destroy(marker.marker.gameObject);
    }
}
