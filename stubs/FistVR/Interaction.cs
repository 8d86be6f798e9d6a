// Stand-in of the game's own types: interactive objects, the hand and attachments, written from
// what src/ calls. It is not the game.
using UnityEngine;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        // The hand holding this object, if any.
        public FVRViveHand m_hand;

        public bool IsHeld { get { return m_hand != null; } }

        public virtual void Awake()
        {
        }

        public virtual void SimpleInteraction(FVRViveHand hand)
        {
        }

        public virtual void FVRUpdate()
        {
        }

        public void ForceBreakInteraction()
        {
            m_hand = null;
        }

        private void Update()
        {
            FVRUpdate();
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum Axis
        {
            X,
            Y,
            Z
        }

        public enum InterpStyle
        {
            Translate,
            Rotation
        }
    }

    // The player's hand; records the haptics asked of it.
    public class FVRViveHand : MonoBehaviour
    {
        public float LastKick;
        public Vector2 LastRumble;

        public void ForceTubeKick(float kick)
        {
            LastKick = kick;
        }

        public void ForceTubeRumble(float intensity, float duration)
        {
            LastRumble = new Vector2(intensity, duration);
        }
    }

    public class FVRFireArmAttachmentMount : MonoBehaviour
    {
    }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        public FVRFireArmAttachmentMount curMount;

        // Parents the attachment under the mount and registers it with the mount's gun.
        public virtual void AttachToMount(FVRFireArmAttachmentMount m, bool playSound)
        {
            curMount = m;
            transform.SetParent(m.transform);
            FVRFireArm gun = m.GetComponentInParent<FVRFireArm>();
            if (gun != null)
            {
                gun.RegisterAttachment(this, true);
            }
        }

        public void DetachFromMount()
        {
            FVRFireArm gun = curMount.GetComponentInParent<FVRFireArm>();
            if (gun != null)
            {
                gun.RegisterAttachment(this, false);
            }
            curMount = null;
            transform.SetParent(null);
        }
    }

    public class MuzzleDevice : FVRFireArmAttachment
    {
        public virtual void OnShot(FVRFireArm firearm, FVRTailSoundClass tailClass)
        {
        }
    }

    public class Suppressor : MuzzleDevice
    {
        public virtual void ShotEffect()
        {
        }
    }
}
