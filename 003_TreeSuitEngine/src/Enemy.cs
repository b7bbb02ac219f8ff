/*
 * An enemy character whose behaviour is chosen at construction: it walks a looping list of
 * waypoints, turns 90 degrees in place on a timer, or stands still. Each behaviour uses a sight
 * test that checks distance to the player, a horizontal view cone, and a physics raycast for
 * anything in between; a confirmed sighting is reported to the game state through SeenBy.
 * Waypoints are added after construction, and the first one also places the enemy. In the
 * PathAttributes debug state, manual objects draw each waypoint and the current line of sight.
 */
using MogreNewt;
using CreationEngine;
using Mogre;
using Math = System.Math;
using System;
using CreationEngine.Characters;
using System.Collections.Generic;

namespace TreeSuitEngine
{
    public class Enemy : CharacterBase
    {
        /// <summary>
        /// Static, so it is shared by every enemy. It is in degrees and is compared against the
        /// absolute yaw, so the full cone is twice this value, 60 degrees.
        /// </summary>
        public static float EnemySightAngle = 30;
        /// <summary>
        /// Compared against the full 3D distance to the player, so height difference counts too.
        /// </summary>
        public static float EnemySightDistance = 100;

        public enum AITypes
        {
            Loop,
            Rotate,
            Stationary
        }

        /// <summary>
        /// Persists between callbacks, because CheckForPlayer returns early in a safe zone without
        /// updating it.
        /// </summary>
        private bool canSeePlayer;
        private Enemy.AITypes aiType;
        /// <summary>
        /// Index of the waypoint last reached; movement always heads for NextPathNode.
        /// </summary>
        private int currentPathNode;
        /// <summary>
        /// Both manual objects are created only in the PathAttributes debug state, and are only
        /// used under the same check.
        /// </summary>
        private ManualObject myManualObject;
        private ManualObject myManualObject2;

        public AITypes AiType
        {
            get { return aiType; }
        }
        private List<Mogre.Vector3> paths = new List<Mogre.Vector3>();

        public List<Mogre.Vector3> Paths
        {
            get { return paths; }
        }

        private PlayerTreeSuit Player
        {
            get
            {
                return ((GameStateTreeSuitEngine)this.gameState).Player;
            }
        }
        /// <summary>
        /// Shrinks width and depth to a third, then replaces the collision with a cylinder rotated
        /// 90 degrees about Z. For example, size (9, 6, 9) becomes (3, 6, 3), giving a radius of
        /// 1.5 and a height of 6.
        /// </summary>
        public Enemy(EngineGameState gameState, string id, AITypes aiType, string mesh, string material, Mogre.Vector3 scale)
            : base(gameState, id, mesh, material, scale, MaterialTypes.Enemy, CollisionTypes.Enemy, true, "walk")
        {
            this.aiType = aiType;

            this.canJump = false;
            this.groundHeight = 0;
            if (CEDebug.DebugState == CEDebug.DebugStates.PathAttributes)
            {
                myManualObject = gameState.SceneMgr.CreateManualObject(
            "manual1" + id + "path");
                myManualObject2 = gameState.SceneMgr.CreateManualObject(
            "manual1" + id + "line");
                SceneNode myManualObjectNode = gameState.SceneMgr.RootSceneNode.CreateChildSceneNode(
                "manual1_node" + id + "path");
                SceneNode myManualObjectNode2 = gameState.SceneMgr.RootSceneNode.CreateChildSceneNode(
                "manual1_node" + id + "line");

                myManualObjectNode.AttachObject(myManualObject);
                myManualObjectNode2.AttachObject(myManualObject2);
            }



            this.TurnSpeed = 2;

            this.Size = new Vector3(this.Size.x / 3, this.Size.y, this.Size.z / 3);
            MogreNewt.Collision mCol = new MogreNewt.CollisionPrimitives.Cylinder(this.World, this.Size.x / 2, this.Size.y, new Quaternion(new Radian(new Degree(90)), new Vector3(0, 0, 1)), new Vector3(0, 0, 2));
            Body.Collision = mCol;
            mCol.Dispose();

            // Non-looping, so TimePosition stops at the end; DoRotateAI resets it to 0 and reads
            // it as a timer.
            this.Animations["turn90"].Loop = false;
        }

        public override void Dispose()
        {
            MaterialManager.Singleton.Remove("manual1Material" + this.ID + "path");
            base.Dispose();
        }

        /// <summary>
        /// Wraps to 0 after the last node, so the path loops; with 3 nodes it goes 0, 1, 2, 0.
        /// DoLoopAI indexes paths with it, so Loop enemies need at least one node, and with exactly
        /// one it stays at 0.
        /// </summary>
        private int NextPathNode
        {
            get
            {
                if (this.currentPathNode == paths.Count - 1)
                {
                    return 0;
                }
                else
                {
                    return currentPathNode + 1;
                }
            }
        }

        private void DoLoopAI()
        {
            CheckForPlayer();

            if (!canSeePlayer)
            {
                // Within 2 units horizontally the node counts as reached, and the target shifts to
                // the following node.
                if (Functions.DistanceWithoutY(paths[NextPathNode], this.Position) < 2)
                {
                    currentPathNode = NextPathNode;
                }

                // Flattened and normalised, so speed depends only on moveScale and not on
                // distance.
                Vector3 newPosition = paths[NextPathNode] - Position;
                newPosition.y = 0;
                newPosition.Normalise();



                // Rotating by the inverse orientation expresses the world-space direction in the
                // body's own frame.
                translateVector = (Body.Orientation.Inverse() * (newPosition * moveScale));
            }
            else
            {
                // A sighted player halts movement, but the enemy still turns to face them below.
                translateVector = Vector3.ZERO;
            }

            Vector3 destination;
            if (canSeePlayer)
            {
                destination = Player.Position;
            }
            else
            {
                destination = paths[NextPathNode];
            }
            TurnTowardsTarget(destination);

            
        }

        /// <summary>
        /// Starts at 0, so the first turn happens once total elapsed time exceeds 2.5.
        /// </summary>
        private float lastRotate = 0;
        private Quaternion targetOrientation;

        
        private void DoRotateAI()
        {
            // Turning stops while the player is seen, so a rotating enemy keeps facing a spotted
            // player.
            if (!canSeePlayer && (gameState.TotalElapsedTime - lastRotate > 2.5f))
            {
                Quaternion rotation1 = new Quaternion(new Mogre.Radian(new Mogre.Degree(-90)), this.Orientation.YAxis);
                targetOrientation = this.Orientation * rotation1;
                
                // The orientation snaps instantly; the turn90 animation replays from 0 to cover
                // it.
                Body.SetPositionOrientation(Position, targetOrientation);

                lastRotate = gameState.TotalElapsedTime;

                Animations["turn90"].TimePosition = 0;
            }

            // The enemy is blind for the first 0.5 of the turn animation.
            if (Animations["turn90"].TimePosition < .5f)
            {
                canSeePlayer = false;
            }
            else
            {
                CheckForPlayer();
            }
        }

        private void DoStationaryAI()
        {
            CheckForPlayer();
        }

        private void CheckForPlayer()
        {

            // Leaves canSeePlayer unchanged; ForceCallback clears it beforehand.
            if (Player.InSafeZone)
            {
                return;
            }

            Vector3 playerPosition = Player.Position;
            Vector3 playerVector = playerPosition - Position;

            // For example, a player 120 units away is out of sight without further checks.
            if (playerVector.Length > EnemySightDistance)
            {
                canSeePlayer = false;
                return;
            }

            playerVector = playerVector.NormalisedCopy;

            // The forward vector is flattened but not renormalised, while the player vector keeps
            // its height, so vertical offset shows up in the X and Z Euler angles.
            Vector3 orientationForward = this.Orientation.ZAxis;
            orientationForward.y = 0;

            Quaternion quat = orientationForward.GetRotationTo(playerVector);
            Mogre.Matrix3 rotationMatrix = quat.ToRotationMatrix();
            Mogre.Radian angleX, angleY, angleZ;
            rotationMatrix.ToEulerAnglesXYZ(out angleX, out angleY, out angleZ);
            // X or Z beyond 90 degrees is treated as out of view. Otherwise the yaw decides: a
            // player 20 degrees off-axis is seen, one at 40 is not.
            if (Math.Abs(angleX.ValueDegrees) > 90 || Math.Abs(angleZ.ValueDegrees) > 90)
            {
                canSeePlayer = false;
            }
            else if (Math.Abs(angleY.ValueDegrees) < EnemySightAngle)
            {
                canSeePlayer = true;
            }
            else
            {
                canSeePlayer = false;
            }

            if (CEDebug.DebugState == CEDebug.DebugStates.PathAttributes)
            {
                myManualObject2.Clear();
            }
            if (canSeePlayer)
            {
                // Passing the cone only makes the raycast worth running; the ray's hits decide the
                // final value.
                canSeePlayer = false;
                MogreNewt.BasicRaycast newRay = new MogreNewt.BasicRaycast(this.World,
                    this.PositionBiased + new Vector3(0, this.Size.y * .43f, 0), playerPosition);
                float playerHitDistance = 0;
                float nearestObstacleDistance = float.MaxValue;
                // Hits are not assumed to be in distance order. The player counts as seen only if
                // no other body lies closer, whichever of the two comes first.
                for (int i = 0; i < newRay.HitCount; i++)
                {

                    if (newRay.GetInfoAt(i).mBody != this.Body)
                    {
                        if (newRay.GetInfoAt(i).mBody == this.Player.Body)
                        {
                            // A player hit beyond the nearest obstacle is blocked, so the loop
                            // stops with canSeePlayer still false.
                            if (nearestObstacleDistance != 0 && newRay.GetInfoAt(i).mDistance > nearestObstacleDistance)
                            {
                                break;
                            }
                            else
                            {
                                playerHitDistance = newRay.GetInfoAt(i).mDistance;
                                canSeePlayer = true;
                            }
                        }
                        else
                        {
                            // An obstacle closer than an already recorded player hit blocks the
                            // sighting.
                            if (playerHitDistance != 0 && newRay.GetInfoAt(i).mDistance < playerHitDistance)
                            {
                                canSeePlayer = false;
                                break;
                            }

                            // Tracks the nearest non-self obstacle, so a later player hit can be
                            // compared against it.
                            if (newRay.GetInfoAt(i).mDistance < nearestObstacleDistance)
                            {
                                nearestObstacleDistance = newRay.GetInfoAt(i).mDistance;
                            }
                        }
                    }
                }
                if (canSeePlayer)
                {
                    ((GameStateTreeSuitEngine)this.gameState).SeenBy(this);
                    if (CEDebug.DebugState == CEDebug.DebugStates.PathAttributes)
                    {
                        myManualObject2.Begin("DebugMaterialBlue", RenderOperation.OperationTypes.OT_LINE_LIST);
                        myManualObject2.Position(this.PositionBiased + new Vector3(0, this.Size.y * .43f, 0));

                        myManualObject2.Position(playerPosition);
                        myManualObject2.End();
                    }
                }
            }



        }

        /// <summary>
        /// Sets angular velocity rather than orientation, proportional to the yaw error. For
        /// example, a 45 degree error (0.785 rad) with TurnSpeed 2 gives about 3.14 rad/s.
        /// </summary>
        private void TurnTowardsTarget(Vector3 target)
        {
            Vector3 vectorDiff = target - this.Position;
            vectorDiff.y = 0;
            vectorDiff = vectorDiff.NormalisedCopy;

            


            Vector3 orientationForward = this.Orientation.ZAxis;
            orientationForward.y = 0;

            Quaternion quat = orientationForward.GetRotationTo(vectorDiff);
            Mogre.Matrix3 rotationMatrix = quat.ToRotationMatrix();
            Mogre.Radian angleX, angleY, angleZ;
            rotationMatrix.ToEulerAnglesXYZ(out angleX, out angleY, out angleZ);
            // Large X or Z angles mean the decomposition flipped for a target behind, so a half
            // turn is forced.
            if (Math.Abs(angleX.ValueDegrees) > 120 || Math.Abs(angleZ.ValueDegrees) > 120)
            {
                angleY = new Degree(180);
            }

            Body.Omega = new Vector3(0, angleY.ValueRadians * 2 * TurnSpeed, 0);
        }

        /// <summary>
        /// The safe-zone clear comes first because CheckForPlayer exits early there and would leave
        /// a stale sighting.
        /// </summary>
        protected override void ForceCallback()
        {
            if (Player.InSafeZone)
            {
                canSeePlayer = false;
            }

            switch (aiType)
            {
                case AITypes.Loop:
                    DoLoopAI();
                    break;
                case AITypes.Rotate:
                    DoRotateAI();
                    break;
                case AITypes.Stationary:
                    DoStationaryAI();
                    break;
            }
        }

        public void AddAIPathNode(Mogre.Vector3 loc)
        {
            // Raises the node to half the scaled bounding box height; for example, height 4 at
            // scale 1 gives y = 2.
            loc.y = (this.Entity.BoundingBox.Size * this.Scale / 2).y;
            this.paths.Add(loc);
            if (this.paths.Count == 1)
            {
                // The first node added also moves the enemy onto it.
                this.PositionBiased = loc;
            }
            if (CEDebug.DebugState == CEDebug.DebugStates.PathAttributes)
            {
                // Each call draws a separate 2 by 2 square centred on the node.
                myManualObject.Begin("DebugMaterialGreen", RenderOperation.OperationTypes.OT_TRIANGLE_STRIP);



                myManualObject.Position(loc + new Vector3(-1, 0, -1));
                myManualObject.Position(loc + new Vector3(-1, 0, 1));
                myManualObject.Position(loc + new Vector3(1, 0, -1));
                myManualObject.Position(loc + new Vector3(1, 0, 1));

                myManualObject.End();
            }
        }
    }
}
