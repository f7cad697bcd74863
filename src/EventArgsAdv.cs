using System;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// Event arguments that carry an arbitrary Tag and a Handled flag for handlers to set.
    /// </summary>
    public class EventArgsAdv : EventArgs, ICloneable
    {
        public bool Handled = false;
        public object Tag;
        public EventArgsAdv(object oTag)
            : this()
        {
            Tag = oTag;
        }
        public EventArgsAdv()
        {
        }

        #region ICloneable Members

        public virtual EventArgsAdv GetMemberwiseClone()
        {
            // Shallow copy: the copy shares the same Tag reference as this instance.
            return (EventArgsAdv)this.MemberwiseClone();
        }

        // MemberwiseClone provides a member wise clone of the entity. It is a shallow copy
        // It creates a new object instance and copy the non-static fields of the current object to the new object.
        public virtual object Clone()
        {
            EventArgsAdv caCopy = (EventArgsAdv)this.MemberwiseClone();
            if (Tag != null)
            {
                // Only a Tag of type MarshalByRefObject or a subclass is cloned; any other Tag
                // stays shared with the copy.
                if (Tag.GetType() == typeof(MarshalByRefObject) || Tag.GetType().IsSubclassOf(typeof(MarshalByRefObject)))
                {
                    ICloneable cloneable = Tag as ICloneable;
                    if (cloneable != null)
                    {
                        caCopy.Tag = cloneable.Clone();
                    }
                    else
                    {
                        // A MarshalByRefObject Tag that is not ICloneable makes the whole clone
                        // fail rather than share the reference.
                        throw new InvalidOperationException("Can not clone object.");
                    }
                }
            }

            return caCopy;
        }
        #endregion
    }
}
