-- A small sample for the start: one branch, its deductor rows for the four quarters and one
-- active super-admin user (name admin, password admin). Loaded after schema.sql.

insert into companybranch (branchid, branchname, baseid, parentbaseid, branchcode, parentbranchid,
                           iszoro, nochallanpay, emailaddress)
values (1, 'MAIN BRANCH', 1, null, '1001', null, false, false, 'branch1001@example.com');

insert into deductor (branchcode, quarter) values
    ('1001', 1),
    ('1001', 2),
    ('1001', 3),
    ('1001', 4);

insert into users (userid, username, password, issuperadmin, isbranchadmin, isactive,
                   ischecker, isauditor, branchid, lastlogintime)
values (1, 'admin', 'YWRtaW4=', true, false, true, false, false, 1, null);  -- base64 of 'admin'
