/*
 * A gramophone boss that takes no laser damage and drops notes from a pool of 20. FrameStarted
 * picks a new random rotation aberration every 0.25 s, drives the crank animation with the negated
 * frame time and counts dropTimer down. ForceCallback turns the boss and drops a note once
 * dropTimer goes negative, then resets the timer to DropTime. It also resets any notes that were
 * queued through HideNote. HideNote only records the note, so the reset itself happens on the next
 * force callback.
 */
using System;
using System.Collections.Generic;
using Mogre;
using CreationEngine;
using CreationEngine.Characters;

namespace Bossmen.Levels.Music
{
    public class BossMusic : Boss
    {
        const float rotateAberrationTime = 0.25f;
        float rotateAberration = 0;
        float rotateAberrationTimer = 0;
        float dropTime = 1;
        /// <summary>
        /// dropTimer starts at rotateAberrationTime (0.25), not dropTime, so the first note drops
        /// soon after spawning.
        /// </summary>
        float dropTimer = rotateAberrationTime;

        public float RotateAberration
        {
            get { return rotateAberration; }
            set { rotateAberration = value; }
        }

        public float DropTime
        {
            get { return dropTime; }
            set { dropTime = value; }
        }

        int maxNotes = 20;
        Queue<Note> notes = new Queue<Note>();

        List<Note> notesToHide = new List<Note>();

        public BossMusic(GameStateBossmen gameState, Vector3 position) : 
            base(gameState, "Boss", "gramophone.mesh", null, Vector3.UNIT_SCALE, CollisionTypes.Cylinder, true, "crank")
        {
            // The mesh is yawed 90°, which matches the 90° offset passed to IsFacingPlayer and
            // RotateToPlayer.
            Node.Orientation = new Quaternion(new Degree(90), Vector3.UNIT_Y);
            Position = position;
            ExplosionType = ExplosionTypes.Large;
            TurnSpeed = 3;

            for (int i = 0; i < maxNotes; i++)
            {
                Note note = new Note(gameState, this, i * 20);
                notes.Enqueue(note);
            }

            notesToHide.Clear();
        }

        public void HideNote(Note note)
        {
            notesToHide.Add(note);
        }

        public override void Dispose()
        {
            foreach (Note note in notes)
            {
                note.Dispose();
            }
            notes.Clear();

            base.Dispose();
        }

        protected override void ForceCallback()
        {
            if (Dead)
                return;

            // If the boss is more than 45 off from the player, it turns straight at the player and
            // stores the result in facingPlayer. Otherwise it aims with the random aberration
            // added, so it sways around the player. For example, an aberration of 30 aims at
            // offset 120.
            if (System.Math.Abs(IsFacingPlayer(90)) > 45)
            {
                facingPlayer = RotateToPlayer(90);
            }
            else
            {
                RotateToPlayer(90+rotateAberration);
            }

            if (dropTimer < 0)
            {
                Drop();
                dropTimer = dropTime;
            }

            // The list is cleared only after every queued note is reset. A note added twice is
            // reset twice.
            if (notesToHide.Count > 0)
            {
                foreach (Note note in notesToHide)
                {
                    note.Reset();
                }
                notesToHide.Clear();
            }
        }

        public override void HitByLaser(float damage)
        {
            //No damage
        }

        void Drop()
        {
            // The spawn point is 40 units to the boss's right and 80% of its height up. It is then
            // nudged along Direction by a quarter of the aberration (an aberration of -40 moves it
            // back 10) and up or down by a random height offset.
            Vector3 position = Position + Right * 40 + new Vector3(0, Size.y * 0.8f, 0);

            int angleOffset = EngineGameState.Rand.Next(45)*(EngineGameState.Rand.Next(2) == 1 ? 1 : -1);
            position += Direction*(RotateAberration/4);
            int heightOffset = EngineGameState.Rand.Next(15)*(EngineGameState.Rand.Next(2) == 1 ? 1 : -1);
            position += Up*heightOffset;

            Note note = notes.Dequeue();
            // The note's heading is the boss orientation turned about its own Y axis by -90 plus
            // the aberration plus a random angle offset. The -90 undoes the mesh's 90° yaw.
            note.Drop(position, Orientation * new Quaternion(new Degree(-90 + RotateAberration + angleOffset), Orientation.YAxis));
            notes.Enqueue(note);
        }

        public override void FrameStarted(float elapsedTime)
        {
            base.FrameStarted(elapsedTime);

            if (Dead)
                return;

            rotateAberrationTimer -= elapsedTime;
            if (rotateAberrationTimer < 0)
            {
                // The magnitude comes from Rand.Next(15, 45) and the sign is chosen at random, so
                // the sway goes to either side of the player.
                rotateAberration = EngineGameState.Rand.Next(15, 45) * (EngineGameState.Rand.Next(2) == 1 ? 1 : -1);
                rotateAberrationTimer = rotateAberrationTime;
            }

            SetAnimationState("crank", -elapsedTime);

            // The timer only counts down here. The drop itself waits until ForceCallback sees a
            // negative value.
            dropTimer -= elapsedTime;
        }
    }
}
