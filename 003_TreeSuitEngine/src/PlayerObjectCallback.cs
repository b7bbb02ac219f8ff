/*
 * Contact handler for the animal–player material pair. Whichever body has Type PlayerBodyType is
 * the player, and if the other body's UserData is an AnimalCharacter, its PlayerContact is called.
 */
using System;
using MogreNewt;

namespace TreeSuitEngine
{
    public class PlayerObjectCallback : ContactCallback
    {
        private const int PlayerBodyType = 6;

        public PlayerObjectCallback() { }

        public override int UserProcess()
        {
            Body collidedWith = null;
            Body playerCollider = null;
            if (m_body0.Type == PlayerBodyType)
            {
                playerCollider = m_body0;
                collidedWith = m_body1;
            }
            else if (m_body1.Type == PlayerBodyType)
            {
                playerCollider = m_body1;
                collidedWith = m_body0;
            }

            // Contacts without a player body are passed on unchanged.
            if (playerCollider == null)
            {
                return base.UserProcess();
            }

            if (collidedWith.UserData != null && collidedWith.UserData is AnimalCharacter)
            {
                AnimalCharacter animal = (AnimalCharacter)collidedWith.UserData;
                animal.PlayerContact();
            }

            // Contact handling continues with the base result in every case.
            return base.UserProcess();
        }
    }
}
