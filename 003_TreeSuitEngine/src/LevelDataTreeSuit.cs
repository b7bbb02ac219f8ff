/*
 * Loads a TreeSuit level. Load reads cutscenes, the player's start position, enemies and safe
 * zones from the XML, while the collision and object hooks turn scene objects into physics bodies,
 * wandering animals and conversation triggers. Name prefixes, compared without regard to case,
 * pick the collision handling: cow becomes a weighted convex-hull body with an AnimalCharacter,
 * invbox is hidden but still collides, and nc_ gets no collision. Safe zones become event boxes
 * that raise EnterSafeZone and LeaveSafeZone. The constructor registers the animal–player material
 * pair so that PlayerObjectCallback sees their contacts.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CreationEngine;
using CreationEngine.Events;
using Mogre;
using MogreNewt;

namespace TreeSuitEngine
{
    public class LevelDataTreeSuit : LevelData
    {
        private LocationData startPosition;
        private string startSafeZone;
        public string StartSafeZone
        {
            get { return startSafeZone; }
            set { startSafeZone = value; }
        }

        private List<Enemy> enemies = new List<Enemy>();
        public List<Enemy> Enemies
        {
            get { return enemies; }
        }

        private List<AnimalCharacter> animals = new List<AnimalCharacter>();
        public List<AnimalCharacter> Animals
        {
            get { return animals; }
        }

        public List<CutsceneInfo> cutsceneData = new List<CutsceneInfo>();

        private GameStateTreeSuitEngine treesuitGameState
        {
            get { return (GameStateTreeSuitEngine)gameState; }
        }

        public LevelDataTreeSuit(GameStateTreeSuitEngine state)
            : base(state)
        {
            // Contacts between the Animal and Player materials go to PlayerObjectCallback, with
            // continuous collision enabled for that pair.
            MogreNewt.MaterialPair pair = state.MaterialIDManager.AddNewPair(MaterialTypes.Animal, MaterialTypes.Player);
            pair.SetContactCallback(new PlayerObjectCallback());
            pair.SetContinuousCollisionMode(1);
        }

        /// <summary>
        /// Like LoadCollision, this check ignores case, so a body made for "Cow..." gets its
        /// AnimalCharacter here too.
        /// </summary>
        protected override void CollisionLoaded(string name, Mogre.Entity entity, Body body)
        {
            if (name.Length >= 3 && name.ToLower().Substring(0, 3) == "cow")
            {
                body.MaterialGroupID = gameState.MaterialIDManager.GetMaterialID(MaterialTypes.Animal);
                // Cow settings: speed 55, wander offsets of -20 to 19 around the loaded position,
                // animation speed 1.
                AnimalCharacter animal = new AnimalCharacter(gameState, entity, body, body.Position, 55, 40, 1.0f, AnimalCharacter.AnimalTypes.Cow);
                animals.Add(animal);
            }
        }
        protected override Body LoadCollision(string name, SceneNode node, Entity entity, ref bool shouldLoadCollisions)
        {
            // The length checks come before Substring, so names shorter than the prefix fall
            // through instead of throwing.
            if (name.Length >= 3 && name.ToLower().Substring(0, 3) == "cow")
            {
                Collision collision = new MogreNewt.CollisionPrimitives.ConvexHull(world, node);
                Body body = new Body(world, collision, 0);
                collision.Dispose();

                // Mass grows with the scaled bounding-box diagonal. A 10 by 20 by 30 box gives
                // about 37.4 * 50 = 1871.
                Vector3 size = entity.BoundingBox.Size * node.GetScale();
                float density = size.Length * 50.0f;
                Vector3 inertia = MomentOfInertia.CalcBoxSolid(density, size);
                body.SetMassMatrix(density, inertia);
                body.IsGravityEnabled = true;
                // The center of mass is offset from the box center by (0, 25, -30) in mesh units,
                // then scaled with the node.
                body.CenterOfMass = (entity.BoundingBox.Center + new Mogre.Vector3(0.0f, 25.0f, -30.0f)) * node.GetScale();

                return body;
            }
            else if (name.Length >= 6 && name.ToLower().Substring(0, 6) == "invbox")
            {
                entity.Visible = false;
                return base.LoadCollision(name, node, entity, ref shouldLoadCollisions);
            }
            else if (name.Length >= 3 && name.ToLower().Substring(0, 3) == "nc_")
            {
                // nc_ objects get neither a body nor collision loading.
                shouldLoadCollisions = false;
                return null;
            }
            else
            {
                return base.LoadCollision(name, node, entity, ref shouldLoadCollisions);
            }
        }

        protected override void Load(XmlDocument doc)
        {
            LoadCutscene(doc);
            LoadStartPositions(doc);
            LoadEnemies(doc);
            LoadSafeZones(doc);
        }

        private void LoadCutscene(XmlDocument doc)
        {
            XmlNodeList nodes = doc.SelectNodes("/Level/CutScenes/CutScene");
            foreach (XmlNode node in nodes)
            {
                // Each CutScene needs a File attribute; a missing one throws
                // NullReferenceException.
                string file = node.Attributes["File"].Value;
                string text = node.InnerText;
                cutsceneData.Add(new CutsceneInfo(file, text));
            }
        }

        private void LoadSafeZones(XmlDocument doc)
        {
            int count = 1;
            XmlNodeList nodes = doc.SelectNodes("/Level/SafeZoneList/SafeZone");
            foreach (XmlNode node in nodes)
            {
                XmlNode positionNode = node.SelectSingleNode("Position");
                XmlNode scaleNode = node.SelectSingleNode("Scale");

                // count rises for every SafeZone, typed or not. The sequence [plain, Start, plain]
                // gives SafeZone_1, SafeZone_Start, SafeZone_3.
                string id = "SafeZone_" + count++;
                string material = "";
                // Start zones are blue, the color EnteredSafeZone gives a claimed zone. Finish
                // zones are yellow, and untyped zones are red until claimed.
                if (node.Attributes["Type"] != null)
                {
                    if (node.Attributes["Type"].Value == "Start")
                    {
                        material = "TreeSuit/BlueSafeZoneMaterial";
                        id = "SafeZone_Start";
                    }
                    else if (node.Attributes["Type"].Value == "Finish")
                    {
                        material = "TreeSuit/YellowSafeZoneMaterial";
                        id = "SafeZone_Finish";
                    }
                }
                else
                    material = "TreeSuit/RedSafeZoneMaterial";

                Vector3 pos = GetVector3FromAttributes(positionNode);
                Vector3 scale = GetVector3FromAttributes(scaleNode);

                // The returned node ID, not id, identifies the box for the trigger events and for
                // the start zone.
                string node_id = gameState.EventManager.AddBox(pos, scale, id, material, true, false);

                if (node.Attributes["Type"] != null && node.Attributes["Type"].Value == "Start")
                {
                    startSafeZone = node_id;
                }

                // Entering and leaving the box raise EnterSafeZone and LeaveSafeZone, which
                // PlayerTreeSuit forwards to the game state.
                gameState.EventManager.AddTriggerEvent(id, "EnterSafeZone", node_id);
                gameState.EventManager.AddUntriggerEvent(id, "LeaveSafeZone", node_id);
            }
        }

        private void LoadEnemies(XmlDocument doc)
        {
            int count = 1;
            XmlNodeList nodes = doc.SelectNodes("/Level/EnemyList/Enemy");
            foreach (XmlNode node in nodes)
            {
                string filename = node.Attributes["Filename"].Value;
                string material = node.Attributes["Material"].Value;

                Vector3 scale = GetVector3FromAttributes(node.SelectSingleNode("Scale"));

                XmlNode aiNode = node.SelectSingleNode("AI");
                string aiID = aiNode.Attributes["ID"].Value;
                // Enum.Parse is case-sensitive here and throws ArgumentException unless the ID
                // names an Enemy.AITypes member.
                Enemy.AITypes aiType = (Enemy.AITypes)Enum.Parse(typeof(Enemy.AITypes), aiID);

                // Enemies are named Enemy1, Enemy2 and so on, in document order.
                Enemy e = new Enemy(gameState, "Enemy" + count++, aiType, filename, material, scale);

                switch (aiType)
                {
                    case Enemy.AITypes.Loop:
                        {
                            // Loop enemies receive their path nodes in document order.
                            XmlNodeList aiPathNodes = aiNode.SelectNodes("PathNode");
                            foreach (XmlNode pathNode in aiPathNodes)
                            {
                                Vector3 loc = GetVector3FromAttributes(pathNode);
                                e.AddAIPathNode(loc);
                            }
                        }
                        break;
                    case Enemy.AITypes.Rotate:
                    case Enemy.AITypes.Stationary:
                        {
                            // Rotate and Stationary enemies need a Location element; other types
                            // get no placement here.
                            XmlNode aiLocationNode = aiNode.SelectSingleNode("Location");
                            Vector3 loc = GetVector3FromAttributes(aiLocationNode);
                            e.Position = loc;
                        }
                        break;
                }

                enemies.Add(e);
            }
        }

        private void LoadStartPositions(XmlDocument doc)
        {
            CEDebug.WriteLine("Loading start positions");
            XmlNodeList nodes = doc.SelectNodes("/Level/StartPositionList/Start");
            foreach (XmlNode node in nodes)
            {
                XmlNode locationNode = node.SelectSingleNode("Location");
                // With several Start elements the last one wins; with none, the player keeps its
                // CreateScene position.
                startPosition = GetLocationDataFromNode(locationNode);
            }
            if (startPosition != null)
            {
                // The game state's Player must already exist when Load runs.
                treesuitGameState.Player.Body.SetPositionOrientation(startPosition.Position, startPosition.Orientation);
            }
        }

        protected override EventBase LoadEvent(string name, XmlNode eventNode)
        {
            EventBase eventBase = null;
            // Only TreeSuitEvent is recognized, yielding a plain EventBase whose ID is just
            // logged. Any other name returns null.
            switch (name)
            {
                case "TreeSuitEvent":
                    CEDebug.WriteLine(eventNode.Attributes["ID"].Value);
                    eventBase = new EventBase();
                    break;
                default:
                    break;
            }
            return eventBase;
        }

        protected override void LoadObject(XmlNode n, CreationObject obj)
        {
            // Unlike the cow prefix test, this match is case-sensitive and can occur anywhere in
            // the ID.
            if (n.Attributes["ID"] != null && n.Attributes["ID"].Value.Contains("squirrel"))
            {
                // Squirrel mass is the size diagonal times 10, with a fixed, unscaled center of
                // mass of (0, -4, 1).
                float density = obj.Size.Length * 10.0f;

                obj.collisionType = CollisionTypes.Convex;
                Collision collision = new MogreNewt.CollisionPrimitives.ConvexHull(gameState.World, obj.Node);
                obj.Body.Collision = collision;
                collision.Dispose();

                Vector3 inertia = MogreNewt.MomentOfInertia.CalcBoxSolid(density, obj.Size);
                obj.Body.SetMassMatrix(density, inertia);
                obj.Body.CenterOfMass = new Vector3(0, -4, 1);
                obj.Body.MaterialGroupID = gameState.MaterialIDManager.GetMaterialID(MaterialTypes.Animal);

                // Squirrel settings: speed 140, wander offsets of -10 to 9, animation speed 3.
                AnimalCharacter animal = new AnimalCharacter(gameState, obj.Entity, obj.Body, obj.Body.Position, 140, 20, 3.0f, AnimalCharacter.AnimalTypes.Squirrel);
                animals.Add(animal);
            }

            XmlNode conversationNode = n.SelectSingleNode("Conversation");
            if (conversationNode != null)
            {
                // An event sphere is added only when the Conversation element has child nodes.
                if (conversationNode.ChildNodes.Count > 0)
                {
                    obj.AddEventSphere();
                }
                // The Conversation_ prefix is what GameStateTreeSuitEngine checks to track and
                // block running conversations.
                EventInfo eventInfo = new EventInfo("Conversation_" + obj.Entity.Name);
                EventSequence seq = new EventSequence(gameState.EventManager);

                bool first = true;
                // Each Text child adds a line followed by a wait for a click. first is true only
                // for the first child, and only if that child is a Text element.
                foreach (XmlNode node in conversationNode.ChildNodes)
                {
                    if (node.Name == "Text")
                    {
                        EventConversation conversation = new EventConversation(gameState, node.InnerText, first);
                        seq.AddEvent(conversation);
                        EventWaitForClick waitForClick = new EventWaitForClick();
                        seq.AddEvent(waitForClick);
                    }
                    first = false;
                }
                EventReturn ret = new EventReturn("Conversation_" + obj.Entity.Name);
                seq.AddEvent(ret);
                eventInfo.AddSequence(seq);

                gameState.EventManager.AddEventInfo(eventInfo);
                obj.AddTriggerEvent("Conversation_" + obj.Entity.Name, null);

                gameState.AddSequenceReturned(seq);

                // Zero mass makes any object with a Conversation element static in Newton,
                // including a squirrel given mass above.
                obj.Body.SetMassMatrix(0.0f, obj.Body.Intertia);
            }
        }
    }
}
