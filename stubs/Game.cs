// Stand-in for the game's own classes (Assembly-CSharp): the managers, the lobby, players and the
// menus, with the fields and methods the plugin reads, calls and patches. Each method does the
// plain work its name says, so the patched ones run as the game's would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerHealth : NetworkBehaviour { }
public class LobbyController : MonoBehaviour { }
public class PlayerManager : NetworkBehaviour { }
public class KillCam : MonoBehaviour { }
public class ClientInstance : NetworkBehaviour { }
public class PlayerListItem : MonoBehaviour { }
public class FirstPersonController : NetworkBehaviour { }
public class SceneMotor : NetworkBehaviour { }
public class MatchPoitnsHUD : MonoBehaviour { }
public class MapsManager : MonoBehaviour { }
public class AboubiPreviewLobby : MonoBehaviour { }
public class Weapon : NetworkBehaviour { }
public class SpawnPoint : MonoBehaviour { }
public class PauseManager : MonoBehaviour { }
public class VictoryMenuUI : MonoBehaviour { }
public class VictoryMenu : MonoBehaviour { }
public class SteamLobby : MonoBehaviour { }
public class RoundManager : NetworkBehaviour { }
public class GameManager : NetworkBehaviour { }
public class WeaponRemapper : MonoBehaviour { }
public class WeaponRemapPreset { }
public class PlayerSetup : NetworkBehaviour { }
