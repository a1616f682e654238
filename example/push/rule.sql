-- 示例转换规则：示例订单 → 示例发货单，按明细分录下推（每个订单分录一行发货分录），规则为默认规则
INSERT INTO T_META_CONVERTRULE (FID, FNUMBER, FNAME, FSOURCEFORMID, FTARGETFORMID, FISDEFAULT, FSOURCEENTRYKEY)
VALUES ('ORDER_DELIVERY', 'DEMO_Order-DEMO_Delivery', '订单下推发货单', 'DEMO_Order', 'DEMO_Delivery', '1', 'FEntity');
-- 字段映射：目标字段 ← 源字段（FCONSTVALUE 为常量，源字段为空时使用）
INSERT INTO T_META_CONVERTRULEFIELDMAP (FRULEID, FSEQ, FTARGETFIELDKEY, FSOURCEFIELDKEY, FCONSTVALUE) VALUES
    ('ORDER_DELIVERY', 1, 'FBillNo', 'FBillNo', NULL),
    ('ORDER_DELIVERY', 2, 'FCustomer', 'FCustomer', NULL),
    ('ORDER_DELIVERY', 3, 'FCreatorId', 'FCreatorId', NULL),
    ('ORDER_DELIVERY', 4, 'FMaterial', 'FMaterial', NULL),
    ('ORDER_DELIVERY', 5, 'FQty', 'FQty', NULL);
