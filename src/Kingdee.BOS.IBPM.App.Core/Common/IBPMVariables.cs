/*
 * Exposes a fixed set of read-only system variables as dynamic members, resolved on each read from
 * a process instance and an activity instance. The constructor builds a name-to-getter table. When
 * the supplied object is an ExpandoObject, it also pulls ProcessInstance and ActivityInstance from
 * it if those keys are present. A member read finds its getter, which throws IBPMException when
 * the instance it needs was not supplied. Unknown names and any assignment throw
 * NotSupportedException.
 */
using Kingdee.BOS.IBPM.Model;
using Kingdee.BOS.IBPM.Model.Runtime;
using Kingdee.BOS.Resource;
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace Kingdee.BOS.IBPM.App.Core.Common
{
    internal sealed class IBPMVariables : DynamicObject
    {
        /// <summary>
        /// Keys match case-sensitively because the default comparer is used, and each getter runs
        /// on every read, so values reflect the instances at read time.
        /// </summary>
        private Dictionary<string, Func<object>> _dicVariables;
        private Context _context;
        private dynamic _dyObject;
        private ProcessInstance _procInst;
        private ActivityInstance _actInst;

        public IBPMVariables(Context ctx, object dyObject)
        {
            _context = ctx;
            _dyObject = dyObject;
            _dicVariables = new Dictionary<string, Func<object>>() {
                { "FormId", GetFormId },
                { "KeyValue", GetKeyValue },
                { "OriginatorId", GetOriginatorId },
                { "CurrentActivityId", GetCurrentActivityId }
            };

            // Any other object type leaves both instances null, so every variable read then throws
            // IBPMException.
            if (_dyObject is ExpandoObject)
            {
                IDictionary<string, object> _dict = (IDictionary<string, object>)_dyObject;
                if (_dict.ContainsKey("ProcessInstance"))
                    _procInst = _dyObject.ProcessInstance;
                if (_dict.ContainsKey("ActivityInstance"))
                    _actInst = _dyObject.ActivityInstance;
            }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = null;
            if (_dicVariables.ContainsKey(binder.Name))
            {
                result = _dicVariables[binder.Name]();
                return true;
            }

            // Throwing here instead of returning false gives a message that names the unknown
            // variable, rather than a generic binder error.
            throw new NotSupportedException(ResManager.LoadKDString("无效的系统变量： ", "002016030001198", SubSystemType.BOS) + binder.Name);
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            throw new NotSupportedException(ResManager.LoadKDString("系统变量不允许对其进行赋值的操作", "00222898030035361", SubSystemType.BOS));
        }

        private object GetFormId()
        {
            if (_procInst == null)
            {
                throw new IBPMException("");
            }
            return _procInst.FormId;
        }

        private object GetKeyValue()
        {
            if (_procInst == null)
            {
                throw new IBPMException("");
            }
            return _procInst.KeyValue;
        }

        private object GetOriginatorId()
        {
            if (_procInst == null)
            {
                throw new IBPMException("");
            }

            return _procInst.CreatorId;
        }

        private object GetCurrentActivityId()
        {
            if (_actInst == null)
            {
                throw new IBPMException("");
            }

            return _actInst.ActivityId;
        }
    }
}
