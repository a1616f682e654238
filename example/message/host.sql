-- 消息示例的宿主数据：用户（邮箱、手机）、角色“销售”、邮件服务器（目录）与短信文件
INSERT INTO T_SEC_USER (FUSERID, FNAME, FFORBIDSTATUS, FEMAIL, FPHONE) VALUES
    (101, '张三', 'A', 'zhangsan@example.com', '13800000001'),
    (102, '李四', 'A', 'lisi@example.com', '13800000002'),
    (103, '王五', 'A', 'wangwu@example.com', '13800000003'),
    (104, '赵六', 'B', 'zhaoliu@example.com', '13800000004');
INSERT INTO T_SEC_ROLE (FROLEID, FNUMBER) VALUES (1, 'SALES');
INSERT INTO T_SEC_ROLE_L (FROLEID, FLOCALEID, FNAME) VALUES (1, 2052, '销售');
INSERT INTO T_SEC_ROLEUSER (FROLEID, FUSERID) VALUES (1, 102), (1, 104);
INSERT INTO T_SEC_MAILSETTING (FUSERID, FSMTPHOST, FSENDER) VALUES (0, '/tmp/ibpm-mail', 'erp@example.com');
INSERT INTO T_SEC_SMSSETTING (FID, FFILEPATH) VALUES (1, '/tmp/ibpm-sms.txt');
