/*
 * Loads and saves flow models through the platform view and save services. SaveModelBase64 first
 * unwraps the definition and designer XML from Base64. It then either saves the incoming model as
 * new, or copies its descriptive and XML fields onto the stored model with the same ProcDefId and
 * saves that one.
 */
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.IBPM.Contracts;
using Kingdee.BOS.IBPM.Model.Element;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System;
using Kingdee.BOS.App;

namespace Kingdee.BOS.IBPM.App.Core.Designer
{
    public class FlowChartService : IFlowChartService
    {
        public FlowModel GetModelById(Context ctx, string procDefId)
        {
            return (FlowModel)ServiceHelper.GetService<IViewService>().LoadSingle(ctx, procDefId, FlowModel.FlowModelType);
        }

        public string SaveModelBase64(Context ctx, FlowModel model)
        {

            // Decoding happens before the lookup, so both new and existing models are saved with
            // the decoded XML.
            model.DefinitionXml = DeserializeFromBase64( model.DefinitionXml );
            model.DesignerXml = DeserializeFromBase64( model.DesignerXml );

            var dys = ServiceHelper.GetService<IViewService>().Load(ctx, new string[] { model.ProcDefId }, FlowModel.FlowModelType);

            FlowModel flowModel;
            if ( ListUtils.IsEmpty(dys) )
            {
                flowModel = model;
            }
            else
            {
                // Updating the loaded object instead of saving model keeps any stored fields that
                // are not copied below.
                flowModel = (FlowModel)dys[0];
                flowModel.Number = model.Number;
                flowModel.Name = model.Name;
                flowModel.Description = model.Description;
                flowModel.CreatorId = model.CreatorId;
                flowModel.CreateDate = model.CreateDate;
                flowModel.ModifierId = model.ModifierId;
                flowModel.ModifyDate = model.ModifyDate;
                flowModel.DefinitionXml = model.DefinitionXml;
                flowModel.DesignerXml = model.DesignerXml;
            }

            ServiceHelper.GetService<ISaveService>().Save(ctx, new DynamicObject[] { flowModel.DataEntity });

            return model.ProcDefId;
        }

        private static string DeserializeFromBase64(string input)
        {
            string _defXml = input;
            // Input may be Base64-wrapped several times, so decoding repeats until the text
            // contains '<', for at most 100 rounds. XML encoded twice comes back after the second
            // pass. Empty or whitespace text in any round yields an empty string. If no round
            // produces '<', the original input is returned.
            for ( int i = 0; i < 100; i++ )
            {
                if ( ObjectUtils.IsNullOrEmptyOrWhiteSpace( _defXml ) )
                {
                    return string.Empty;
                }

                _defXml = FlowElement.DeserializeFromBase64( _defXml );
                if ( _defXml.IndexOf( '<' ) >= 0 )
                {
                    return _defXml;
                }
            }

            return input;
        }
    }
}
