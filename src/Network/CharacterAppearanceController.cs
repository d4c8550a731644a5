/*
 * Once a second (unscaled time), reads the local player's colours and eye settings and applies
 * them to the local first-person and third-person avatars. While in a Steam lobby it publishes
 * them as member data under a colour-only key and a full profile key. It then reads every member's
 * data back and applies it to both the lobby preview models and the in-game player objects. The
 * two cached fields keep member data from being rewritten every second.
 */
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using System;
using System.Linq;
using UnityEngine;
namespace MuckReforged {
internal sealed class CharacterAppearanceController : MonoBehaviour {
 private const string MemberKey="mr_avatar_rgb_v1";
 private const string ProfileKey="mr_avatar_v2";
 /// <summary>
 /// The last lobby id and profile string that were written; both are cleared when not in a lobby,
 /// so joining any lobby triggers a fresh publish.
 /// </summary>
 private float next; private ulong publishedLobby; private string publishedValue;
 /// <summary>
 /// Errors from Steam calls are only logged at debug level, and the next attempt comes a second
 /// later.
 /// </summary>
 private void Update(){if(Time.unscaledTime<next)return;next=Time.unscaledTime+1f;var colors=CharacterAppearance.Current();var eyes=CharacterAppearance.CurrentEyes();if(PlayerMovement.Instance!=null){CharacterAppearance.Apply(PlayerMovement.Instance.gameObject,colors);CharacterEyeLook.Set(PlayerMovement.Instance.gameObject,eyes);}if(ThirdPersonController.LocalAvatarRoot!=null){CharacterAppearance.Apply(ThirdPersonController.LocalAvatarRoot.gameObject,colors);CharacterEyeLook.Set(ThirdPersonController.LocalAvatarRoot.gameObject,eyes);}if(!SteamNetworkSafety.IsReady()||SteamManager.Instance==null)return;try{var lobby=SteamManager.Instance.currentLobby;if(lobby.Id.Value==0){publishedLobby=0;publishedValue=null;return;}string encoded=CharacterAppearance.EncodeProfile(colors,eyes);if(publishedLobby!=lobby.Id.Value||publishedValue!=encoded){lobby.SetMemberData(MemberKey,CharacterAppearance.Encode(colors));lobby.SetMemberData(ProfileKey,encoded);publishedLobby=lobby.Id.Value;publishedValue=encoded;}LobbyVisuals visuals=LobbyVisuals.Instance;if(visuals?.lobbyPlayers!=null&&visuals.lobbyPlayerNames!=null)for(int i=0;i<visuals.lobbyPlayers.Length&&i<visuals.lobbyPlayerNames.Length;i++){var label=visuals.lobbyPlayerNames[i];if(label!=null&&label.steamId.Value!=0)ApplyMember(visuals.lobbyPlayers[i],lobby,new Friend(label.steamId));}if(GameManager.players!=null&&SteamLobby.steamIdToClientId!=null)foreach(var pair in SteamLobby.steamIdToClientId.ToArray())if(GameManager.players.TryGetValue(pair.Value,out var player)&&player!=null)ApplyMember(player.gameObject,lobby,new Friend((ulong)pair.Key));}catch(Exception ex){Plugin.Log?.LogDebug("Appearance metadata not ready: "+ex.Message);}}
 /// <summary>
 /// The profile key wins when it decodes; otherwise the colour-only key is used with eyes reset to
 /// Vector4.zero; if neither decodes, the object is left as it was.
 /// </summary>
 private static void ApplyMember(GameObject root,Lobby lobby,Friend member){if(CharacterAppearance.DecodeProfile(lobby.GetMemberData(member,ProfileKey),out var colors,out var eyes)){CharacterAppearance.Apply(root,colors);CharacterEyeLook.Set(root,eyes);}else if(CharacterAppearance.Decode(lobby.GetMemberData(member,MemberKey),out colors)){CharacterAppearance.Apply(root,colors);CharacterEyeLook.Set(root,Vector4.zero);}}
}
}
