-- 流程 ORDER 的版本 0001：开始 → 提交 → 大额：审核 / 小额：关闭 → 结束（ActionId、ConditionId 为 save 打印的内码）
INSERT INTO T_IBPM_PROCVERSION (FPROCVERID, FPROCDEFID, FVERSION, FDEFINITIONXML) VALUES ('ORDER-0001', 'ORDER', '0001',
'<FlowElement>
  <Nodes>
    <StartNode NodeId="1" DisplayName="开始" />
    <ServiceNode NodeId="2" DisplayName="提交" ActionId="100001" />
    <ServiceNode NodeId="3" DisplayName="审核" ActionId="100002" />
    <ServiceNode NodeId="4" DisplayName="关闭" ActionId="100003" />
    <EndNode NodeId="5" DisplayName="结束" />
  </Nodes>
  <Lines>
    <Line SourceNodeId="1" TargetNodeId="2" />
    <Line SourceNodeId="2" TargetNodeId="3" ConditionId="100001" />
    <Line SourceNodeId="2" TargetNodeId="4" ConditionId="100002" />
    <Line SourceNodeId="3" TargetNodeId="5" />
    <Line SourceNodeId="4" TargetNodeId="5" />
  </Lines>
</FlowElement>');
