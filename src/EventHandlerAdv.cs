/*
 * Serializable delegate for event handlers that take an EventArgsAdv argument.
 */
#region

using System;

#endregion

namespace Quest.DataCompare.PL
{
    [Serializable]
    public delegate void EventHandlerAdv(object sender, EventArgsAdv e);
}
