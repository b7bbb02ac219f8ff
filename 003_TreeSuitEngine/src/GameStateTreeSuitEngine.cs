/*
 * Game state that tracks suspicion, safe zones and conversations for the player built in
 * CreateScene. Enemies call SeenBy, which raises suspicion once per enemy and requests alarm
 * music. Player events call EnteredSafeZone and LeftSafeZone, which claim zones, record a respawn
 * point in LastSafezone and can start a dance state. Conversation sequences report their start and
 * return here, which blocks rerunning an active conversation and hides its overlay when it ends.
 * PlayMusic and GoToDanceState are empty hooks for subclasses.
 */
using System;
using System.Collections.Generic;
using CreationEngine;
using Mogre;
using System.Diagnostics;

namespace TreeSuitEngine
{
    public class GameStateTreeSuitEngine : CreationEngine.EngineGameState
    {
        private PlayerTreeSuit player;
        public PlayerTreeSuit Player
        {
            get { return player; }
            set { player = value; }
        }

        /// <summary>
        /// Both dictionaries serve as sets: every shown Add stores true. Sightings are forgotten
        /// when a claimed zone is entered while suspicion is above zero.
        /// </summary>
        protected Dictionary<Enemy, bool> enemiesSeenPlayer;
        protected Dictionary<string, bool> safeZones;

        /// <summary>
        /// Respawn point: x and z come from the zone's scene node, y is the player's height at
        /// entry.
        /// </summary>
        public Vector3 LastSafezone = Vector3.ZERO;

        protected float suspicionLevel;
        /// <summary>
        /// The setter clamps to 0..100, so assigning 130 stores 100 and -5 stores 0.
        /// </summary>
        public float SuspicionLevel
        {
            get { return suspicionLevel; }
            set 
            { 
                suspicionLevel = value;
                if (suspicionLevel > 100)
                {
                    suspicionLevel = 100;
                }
                if (suspicionLevel < 0)
                {
                    suspicionLevel = 0;
                }
            }
        }

        protected bool fadingOut;
        protected string nextState;

        /// <summary>
        /// ID of the running conversation sequence, or null when none is running.
        /// </summary>
        protected string inConversation = null;

        protected bool inDanceState = false;
        

        public GameStateTreeSuitEngine(EngineApp rootApp) : base(rootApp) { }

        
        public override void Clear()
        {
            inConversation = null;
            if (player != null)
            {
                player.Dispose();
                player = null;
            }
            base.Clear();
        }

        public override void CreateScene()
        {
            levelData = new LevelDataTreeSuit(this);

            player = new PlayerTreeSuit(this, "treesuit.mesh", "Treesuit", new Vector3(0.6f, 0.6f, 0.6f), true, false);
            player.TerrainElasticity = 0.2f;
            player.CameraSpeed = 1;
            player.CameraTightness = 0.1f;
            player.TerrainFriction = 1;
            player.AirFriction = 0;
            player.JumpForce = 1000;
            player.CameraType = CameraTypes.ThirdPerson;
            player.Position = new Mogre.Vector3(0.0f, 2.0f, 0.0f);
        }

        public void SeenBy(Enemy e)
        {
            // Only the first sighting by each enemy counts. The first enemy adds 33 and each
            // further one adds 10, so three enemies give 53.
            if (!enemiesSeenPlayer.ContainsKey(e))
            {
                enemiesSeenPlayer.Add(e, true);
                if (enemiesSeenPlayer.Count == 1)
                {
                    suspicionLevel += 33;
                }
                else
                {
                    suspicionLevel += 10;
                }
                PlayMusic("Alarm");
            }
        }

        protected virtual void PlayMusic(string id) { }

        protected virtual void GoToDanceState(string danceID, Vector3 playerPos) { }

        public void EnteredSafeZone(string safeZoneEntityID)
        {
            // A zone already in safeZones was claimed earlier. With suspicion above zero, entering
            // it clears sightings and, unless it is the finish, starts the dance state at the
            // zone.
            if (safeZones.ContainsKey(safeZoneEntityID))
            {
                if (suspicionLevel > 0)
                {
                    player.InSafeZone = true;
                    enemiesSeenPlayer.Clear();
                    if (safeZoneEntityID != "SafeZone_Finish")
                    {
                        // Zone nodes are looked up by the entity ID plus "_Node".
                        LastSafezone = new Mogre.Vector3(sceneMgr.GetSceneNode(safeZoneEntityID + "_Node").Position.x, player.Position.y, sceneMgr.GetSceneNode(safeZoneEntityID + "_Node").Position.z);
                        GoToDanceState("DanceState", new Mogre.Vector3(sceneMgr.GetSceneNode(safeZoneEntityID + "_Node").Position.x, player.Position.y, sceneMgr.GetSceneNode(safeZoneEntityID + "_Node").Position.z));
                    }
                }
                else
                {
                    if (safeZoneEntityID != "SafeZone_Finish")
                        LastSafezone = new Mogre.Vector3(sceneMgr.GetSceneNode(safeZoneEntityID + "_Node").Position.x, player.Position.y, sceneMgr.GetSceneNode(safeZoneEntityID + "_Node").Position.z);
                }
            }
            else
            {
                // An unclaimed zone can be claimed, or the finish reached, only with suspicion
                // exactly 0; otherwise entering it does nothing.
                if (suspicionLevel == 0)
                {
                    if (safeZoneEntityID == "SafeZone_Finish")
                    {
                        GoToDanceState("DanceState_Boss", new Vector3(sceneMgr.GetSceneNode(safeZoneEntityID + "_Node").Position.x, player.Position.y, sceneMgr.GetSceneNode(safeZoneEntityID + "_Node").Position.z));
                    }
                    else
                    {
                        Entity entity = sceneMgr.GetEntity(safeZoneEntityID);
                        // A claimed zone turns blue and counts as claimed from then on.
                        entity.SetMaterialName("TreeSuit/BlueSafeZoneMaterial");
                        safeZones.Add(safeZoneEntityID, true);
                        player.InSafeZone = true;
                        if (safeZoneEntityID != "SafeZone_Finish")
                        {
                            LastSafezone = new Vector3(sceneMgr.GetSceneNode(safeZoneEntityID + "_Node").Position.x, player.Position.y, sceneMgr.GetSceneNode(safeZoneEntityID + "_Node").Position.z);
                        }
                    }
                }
            }
        }

        public void LeftSafeZone(string safeZoneEntityID)
        {
            // Any zone exit clears the flag; the ID is not checked.
            player.InSafeZone = false;
        }

        public override void EventSequence_Started(string callerID, string value)
        {
            if (callerID.StartsWith("Conversation"))
            {
                // Remembered so that CanRunEvent can refuse to restart the same conversation while
                // it runs.
                inConversation = callerID;
            }
        }

        public override void EventSequence_Returned(string value)
        {
            // Any returning sequence clears the active conversation, but the overlay is hidden
            // only for conversation sequences.
            inConversation = null;
            if (value.StartsWith("Conversation"))
            {
                HideConversation();
            }
        }

        public override bool CanRunEvent(string eventID)
        {
            Trace.WriteLine(eventID + " " + inConversation);
            // Re-triggering the conversation already in progress, such as touching the speaker
            // again, is refused; every other event defers to the base rule.
            if (eventID.StartsWith("Conversation") && inConversation == eventID)
            {
                return false;
            }
            return base.CanRunEvent(eventID);
        }

        public void SetConversationText(string text, bool first)
        {
            // No conversation text appears during the dance state.
            if (inDanceState)
            {
                return;
            }
            Mogre.Overlay conversationOverlay = OverlayManager.Singleton.GetByName("ConversationOverlay/Overlay");
            conversationOverlay.Show();
            Mogre.OverlayElement conversationText = OverlayManager.Singleton.GetOverlayElement("ConversationOverlay/Text");
            conversationText.Caption = text;
        }

        public void HideConversation()
        {
            Mogre.Overlay conversationOverlay = OverlayManager.Singleton.GetByName("ConversationOverlay/Overlay");
            conversationOverlay.Hide();
        }

        public void ShowConversation()
        {
            Mogre.Overlay conversationOverlay = OverlayManager.Singleton.GetByName("ConversationOverlay/Overlay");
            conversationOverlay.Show();
        }
    }
}
