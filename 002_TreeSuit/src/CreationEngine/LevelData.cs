// Level file format (plain XML; numbers in invariant culture; a vector is attributes x, y, z, each 0
// when left out; an orientation is a quaternion w, x, y, z). The engine reads ObjectList and EventList;
// the other sections shown are TreeSuit's (LevelDataTreeSuit) and are read by the game.
//
// <Level>
//   <ObjectList>
//     <Object ID="house1" Mesh="house.mesh" Material="TreeSuit/House">  ID, Material optional
//       <Position x="0" y="0" z="0"/>
//       <Scale x="1" y="1" z="1"/>                  optional, default 1 1 1
//       <Orientation w="1" x="0" y="0" z="0"/>      optional, default identity
//       <Conversation><Text>Hi!</Text><Text>Bye.</Text></Conversation>   TreeSuit, optional
//     </Object>
//   </ObjectList>
//   <EventList>
//     <Event ID="Hello" Param="x">        one event of one sequence; Param optional
//       <Position x="0" y="0" z="0"/>     optional trigger box "Hello_Trigger" (hidden box.mesh,
//       <Scale x="5" y="5" z="5"/>        spans Position +- Scale): entering it runs the event
//       <TreeSuitEvent ID="e1"/>          the sequence's events in order: WaitForClick, Return
//       <WaitForClick/>                   (Value) are the engine's; other names go to the game's
//       <Return Value="Hello"/>           LoadEvent
//     </Event>
//   </EventList>
//   <CutScenes><CutScene File="cutscene1.png">Caption text</CutScene></CutScenes>
//   <StartPositionList><Start><Location><Position x="0" y="2" z="0"/><Orientation w="1" x="0" y="0" z="0"/></Location></Start></StartPositionList>
//   <SafeZoneList>
//     <SafeZone Type="Start"><Position .../><Scale .../></SafeZone>   Type: Start, Finish or none
//   </SafeZoneList>
//   <EnemyList>
//     <Enemy Filename="guard.mesh" Material="Guard"><Scale x="1" y="1" z="1"/>
//       <AI ID="Loop"><PathNode x="0" y="0" z="0"/><PathNode x="50" y="0" z="0"/></AI>   or
//       <AI ID="Rotate"><Location x="0" y="0" z="0"/></AI>   (also ID="Stationary")
//     </Enemy>
//   </EnemyList>
// </Level>
//
// Each object makes entity ID (default "Object1", "Object2"... by place in the list) on node
// "ID_Node", then LoadCollision (default: a static box around the scaled mesh; TreeSuit: "cow..." a
// dynamic animal, "invbox..." hidden, "nc_..." no collision, an ID containing "squirrel" an animal),
// CollisionLoaded when there is a body, then LoadObject.
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using CreationEngine.Events;
using Mogre;
using MogreNewt;

namespace CreationEngine
{
    /// <summary>
    /// A position and an orientation read from a level file.
    /// </summary>
    public class LocationData
    {
        public Vector3 Position;
        public Quaternion Orientation;

        public LocationData(Vector3 position, Quaternion orientation)
        {
            Position = position;
            Orientation = orientation;
        }
    }

    /// <summary>
    /// Loads a level file (format at the top of this file): objects, then events, then the game's
    /// own sections through Load(XmlDocument).
    /// </summary>
    public class LevelData
    {
        protected EngineGameState gameState;
        protected World world;
        private readonly List<CreationObject> objects = new List<CreationObject>();

        public LevelData(EngineGameState gameState)
        {
            this.gameState = gameState;
            world = gameState.World;
        }

        public List<CreationObject> Objects
        {
            get { return objects; }
        }

        public void Load(string fileName)
        {
            DataStreamPtr stream = ResourceGroupManager.Singleton.OpenResource(fileName);
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(stream.AsString());
            }
            finally
            {
                stream.Close();
            }
            LoadObjects(doc);
            LoadEvents(doc);
            Load(doc);
        }

        private void LoadObjects(XmlDocument doc)
        {
            SceneManager sceneMgr = gameState.SceneMgr;
            foreach (XmlNode n in doc.SelectNodes("/Level/ObjectList/Object"))
            {
                string id = n.Attributes["ID"] != null ? n.Attributes["ID"].Value : "Object" + (objects.Count + 1);
                LocationData location = GetLocationDataFromNode(n);
                XmlNode scaleNode = n.SelectSingleNode("Scale");

                Entity entity = sceneMgr.CreateEntity(id, n.Attributes["Mesh"].Value);
                if (n.Attributes["Material"] != null) entity.SetMaterialName(n.Attributes["Material"].Value);
                SceneNode node = sceneMgr.RootSceneNode.CreateChildSceneNode(id + "_Node");
                node.AttachObject(entity);
                node.SetScale(scaleNode != null ? GetVector3FromAttributes(scaleNode) : Vector3.UNIT_SCALE);
                node.Position = location.Position;
                node.Orientation = location.Orientation;

                bool shouldLoadCollisions = true;
                Body body = LoadCollision(id, node, entity, ref shouldLoadCollisions);
                if (!shouldLoadCollisions) body = null;
                if (body != null)
                {
                    body.AttachNode(node);
                    body.SetPositionOrientation(location.Position, location.Orientation);
                    CollisionLoaded(id, entity, body);
                }
                CreationObject obj = new CreationObject(gameState, id, entity, node, body);
                objects.Add(obj);
                LoadObject(n, obj);
            }
        }

        private void LoadEvents(XmlDocument doc)
        {
            EventManager events = gameState.EventManager;
            foreach (XmlNode n in doc.SelectNodes("/Level/EventList/Event"))
            {
                string id = n.Attributes["ID"].Value;
                string param = n.Attributes["Param"] != null ? n.Attributes["Param"].Value : null;
                EventSequence seq = new EventSequence(events);
                foreach (XmlNode child in n.ChildNodes)
                {
                    if (child.NodeType != XmlNodeType.Element) continue;
                    switch (child.Name)
                    {
                        case "Position":
                        case "Scale":
                            break;
                        case "WaitForClick":
                            seq.AddEvent(new EventWaitForClick());
                            break;
                        case "Return":
                            seq.AddEvent(new EventReturn(child.Attributes["Value"].Value));
                            break;
                        default:
                            EventBase e = LoadEvent(child.Name, child);
                            if (e != null) seq.AddEvent(e);
                            break;
                    }
                }
                EventInfo info = new EventInfo(id);
                info.AddSequence(seq);
                events.AddEventInfo(info);
                gameState.AddSequenceReturned(seq);

                XmlNode position = n.SelectSingleNode("Position");
                if (position != null)
                {
                    XmlNode scale = n.SelectSingleNode("Scale");
                    string box = events.AddBox(GetVector3FromAttributes(position),
                        scale != null ? GetVector3FromAttributes(scale) : Vector3.UNIT_SCALE, id + "_Trigger", null, false, false);
                    events.AddTriggerEvent(box, id, param);
                }
            }
        }

        protected Vector3 GetVector3FromAttributes(XmlNode node)
        {
            return new Vector3(Number(node, "x"), Number(node, "y"), Number(node, "z"));
        }

        private static float Number(XmlNode node, string name)
        {
            XmlAttribute a = node.Attributes[name];
            return a == null ? 0 : float.Parse(a.Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the Position and Orientation children of a node.
        /// </summary>
        protected LocationData GetLocationDataFromNode(XmlNode node)
        {
            XmlNode position = node.SelectSingleNode("Position"), o = node.SelectSingleNode("Orientation");
            Quaternion orientation = Quaternion.IDENTITY;
            if (o != null)
            {
                orientation = new Quaternion(o.Attributes["w"] == null ? 1 : Number(o, "w"), Number(o, "x"), Number(o, "y"), Number(o, "z"));
                orientation.Normalise();
            }
            return new LocationData(position != null ? GetVector3FromAttributes(position) : Vector3.ZERO, orientation);
        }

        /// <summary>
        /// Makes the object's body, or sets shouldLoadCollisions false for none. By default a
        /// static body (mass 0) shaped as the scaled box of the node's entities.
        /// </summary>
        protected virtual Body LoadCollision(string name, SceneNode node, Entity entity, ref bool shouldLoadCollisions)
        {
            Collision collision = new MogreNewt.CollisionPrimitives.ConvexHull(world, node);
            Body body = new Body(world, collision);
            collision.Dispose();
            return body;
        }

        protected virtual void CollisionLoaded(string name, Entity entity, Body body)
        {
        }

        protected virtual void LoadObject(XmlNode n, CreationObject obj)
        {
        }

        /// <summary>
        /// Makes an event of a kind the engine does not know; null leaves it out.
        /// </summary>
        protected virtual EventBase LoadEvent(string name, XmlNode eventNode)
        {
            return null;
        }

        /// <summary>
        /// Reads the game's own sections.
        /// </summary>
        protected virtual void Load(XmlDocument doc)
        {
        }
    }
}
