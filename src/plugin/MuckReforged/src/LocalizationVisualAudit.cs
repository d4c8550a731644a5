/*
 * Runs an audit coroutine, only while the armor audit mode is enabled, that checks contract HUD
 * placement and localized rich-text rendering and writes its findings to the audit output
 * directory. The contract checks read the controller's private occupied-rect list by reflection,
 * put one blocking corner rect into it for each screen size, and then restore the original
 * entries. The rendering checks build a temporary overlay canvas holding three TextMeshPro
 * samples, wait one frame, inspect the generated character data and then capture the screen after
 * the frame ends. Each check adds one "PASS/FAIL | name | detail" line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace MuckReforged { internal static class LocalizationVisualAudit {
    internal static IEnumerator Run() {
        if (!ArmorAuditMode.Enabled) yield break;
        // Check contract HUD placement against several screen sizes, then restore the occupied areas.
        var results = new List<string>();
        var controller=UnityEngine.Object.FindObjectOfType<WorldContractController>();
        // The list is the controller's live field instance, so its entries are copied to an array
        // before the loop clears it; they are put back afterwards.
        if(controller!=null){var occupiedField=AccessTools.Field(typeof(WorldContractController),"occupied");var list=(List<Rect>)occupiedField.GetValue(controller);var originals=list.ToArray();
            // A 220x180 rect in the top-right corner stands in for occupied space; at 1920x1080 it
            // spans x 1700 to 1920.
            foreach(var screen in new[]{new Vector2(1920,1080),new Vector2(1280,720),new Vector2(640,480)}){list.Clear();list.Add(new Rect(screen.x-220f,0,220,180));
                // The box is the right half of the screen inset by 8 px, and the requested width
                // is capped at 330 or the box width; at 640x480 the box starts at x 320 and is 312
                // wide, so the request is 312.
                var box=new Rect(screen.x/2f,8,screen.x/2f-8,screen.y-16);var placed=WorldContractController.TryPlaceHud(box,list,Mathf.Min(330f,box.width),140,out var rect);
                // PASS needs all three: a successful placement, no overlap with the blocker, and
                // every edge inside the box.
                results.Add((placed&&!rect.Overlaps(list[0])&&rect.xMin>=box.xMin&&rect.yMin>=box.yMin&&rect.xMax<=box.xMax&&rect.yMax<=box.yMax?"PASS":"FAIL")+" | contract-layout "+screen+" | "+rect);}
            // The original rects are restored before AuditLayout runs, so the edge-case audit sees
            // the real occupied state.
            list.Clear();list.AddRange(originals);results.Add((WorldContractController.AuditLayout(out var layout)?"PASS":"FAIL")+" | contract-layout-edge-cases | "+layout);
            results.Add((!ArtifactChoiceOverlay.Visible&&!RainbowPriceOverlay.Visible?"PASS":"FAIL")+" | modal-cleanup");
        } else results.Add("FAIL | contract-controller missing");
        // Render rich-text samples with the default font and its fallbacks,
        // then inspect the generated characters rather than the source text.
        var root = new GameObject("Localization Rendering Audit", typeof(Canvas), typeof(CanvasScaler));
        // 32760 is close to the top of the 16-bit sorting order range, so the overlay draws above
        // the game's canvases.
        var canvas=root.GetComponent<Canvas>(); canvas.renderMode=RenderMode.ScreenSpaceOverlay; canvas.sortingOrder=32760;
        // Sample 2 has neither a 16 pt size nor a color tag, so the size and color checks below
        // are skipped for index 2.
        var labels=new List<TextMeshProUGUI>(); string[] samples={"<size=32>Health Bar / 체력바</size>\n<size=16><color=#FF0000>125 / 250</color></size>","<size:32>크기·색상 유지 / サイズ / 大小</size>\n<size:16><color:#00FF00>16 pt — 녹색 텍스트</color></size>","<size=32>Ready</size>\n<size=75%>Language switching preserves source text</size>"};
        Texture2D shot=null;
        try {
        // Panels stack downward by 0.23 of the screen height: sample 0 spans anchors .72 to .92,
        // sample 1 spans .49 to .69, and sample 2 spans .26 to .46.
        for(int i=0;i<samples.Length;i++){var panel=new GameObject("Sample "+i,typeof(RectTransform),typeof(Image));panel.transform.SetParent(root.transform,false);panel.GetComponent<Image>().color=new Color(0.035f,0.035f,0.045f,.96f);var panelRect=(RectTransform)panel.transform;panelRect.anchorMin=new Vector2(.08f,.72f-i*.23f);panelRect.anchorMax=new Vector2(.92f,.92f-i*.23f);panelRect.offsetMin=panelRect.offsetMax=Vector2.zero;
            var textObject=new GameObject("Native TMP Text",typeof(RectTransform),typeof(TextMeshProUGUI));textObject.transform.SetParent(panel.transform,false);var tmp=textObject.GetComponent<TextMeshProUGUI>();labels.Add(tmp);tmp.font=TMP_Settings.defaultFontAsset;tmp.fontSize=32;tmp.richText=true;tmp.alignment=TextAlignmentOptions.Center;tmp.color=Color.white;tmp.rectTransform.anchorMin=Vector2.zero;tmp.rectTransform.anchorMax=Vector2.one;tmp.rectTransform.offsetMin=new Vector2(10,10);tmp.rectTransform.offsetMax=new Vector2(-10,-10);
            tmp.text=LocalizationService.TranslateRuntime(samples[i]);FontFallbackService.Apply(tmp);}
        // Waiting one frame lets the canvas and TMP lay out the new labels before they are
        // inspected.
        yield return null;
        // ForceMeshUpdate fills textInfo. The characterInfo array can be longer than
        // characterCount, so only the first characterCount entries are used.
        for(int i=0;i<labels.Count;i++){var tmp=labels[i];tmp.ForceMeshUpdate();var chars=tmp.textInfo.characterInfo.Take(tmp.textInfo.characterCount).Where(c=>c.isVisible).ToArray();
            // Colors are Color32 bytes. Sample 0 needs at least one red visible character, sample
            // 1 needs at least one green one, and both need a character at 16 pt.
            bool tagsStripped=chars.All(c=>c.character!='<'&&c.character!='>');bool size=i==2||chars.Any(c=>Mathf.Abs(c.pointSize-16)<.1f);bool color=i==2||chars.Any(c=>i==0?(c.color.r>240&&c.color.g<10):(c.color.g>240&&c.color.r<10));
            // The glyph check strips tags with a regex and asks the assigned font for the
            // remaining characters; missing receives the absent code points.
            bool glyph=tmp.font.HasCharacters(Regex.Replace(tmp.text,@"<[^>]+>",""),out var missing);
            results.Add((tagsStripped&&size&&color&&glyph&&chars.Length>0?"PASS":"FAIL")+" | native TMP sample "+i+" | visible="+chars.Length+" tags="+tagsStripped+" size="+size+" color="+color+" glyphs="+glyph+" missing="+string.Join(",",missing??new uint[0]));}
        // ReadPixels needs the finished frame, so the capture waits for the end of the frame.
        yield return new WaitForEndOfFrame();
        shot=new Texture2D(Screen.width,Screen.height,TextureFormat.RGB24,false);shot.ReadPixels(new Rect(0,0,Screen.width,Screen.height),0,0);shot.Apply();File.WriteAllBytes(Path.Combine(ArmorAuditMode.OutputDirectory,"localization-rendering.png"),shot.EncodeToPNG());UnityEngine.Object.Destroy(shot);
        // The finally block destroys the audit canvas even if writing the files throws.
        File.WriteAllLines(Path.Combine(ArmorAuditMode.OutputDirectory,"localization-rendering-tests.txt"),results);} finally { UnityEngine.Object.Destroy(root); }
    }}}
