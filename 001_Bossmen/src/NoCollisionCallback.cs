/*
 * Both contact hooks return 0, so Newton rejects contacts for bodies using this callback.
 */
using MogreNewt;
using Mogre;

namespace Bossmen
{
    public class NoCollisionCallback : ContactCallback
    {
        public NoCollisionCallback()
        {
            
        }

        public override int UserBegin()
        {
            return 0;
        }

        public override int UserProcess()
        {
            return 0;
        }
    }
}
