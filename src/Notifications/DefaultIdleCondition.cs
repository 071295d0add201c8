/*
 * Idle condition whose ClassName reports the fixed label AppEvent; all other behaviour comes from
 * IdleCondition.
 */
using System.Collections.Generic;


namespace Notifications
{
    internal sealed class DefaultIdleCondition : IdleCondition
    {
        public DefaultIdleCondition(string name, IEnumerable<Condition> children ) : base(name, children)
        {
        }

        public override string ClassName()
        {
            return "AppEvent";
        }
    }
}
