-- Tables, stored procedures (as functions) and reference rows for the import.
-- Reloaded before every test class, so it starts by dropping everything it creates.
--
-- The SQL Server stand-in turns an RPC call of USP_TDS_X with @A, @B into
--   select * from usp_tds_x(a => $1, b => $2)
-- so every procedure is a function of the same (lower-cased) name whose parameters are
-- named as the C# code names them. Inside a language sql function a column of the same
-- name wins over a parameter, so parameters are always written qualified with the
-- function's name.
-- List parameters are comma-separated strings that may hold empty items and a leading
-- comma (",AAAPA1111A,BBBPB2222B"). Names and PANs are compared case-insensitively, as
-- SQL Server's default collation does.

set client_min_messages = warning;

drop schema if exists public cascade;
create schema public;

-- Reference tables

create table users (
    userid        integer primary key,
    username      varchar(50) not null,
    password      varchar(200),               -- base64 of the password
    issuperadmin  boolean not null default false,
    isbranchadmin boolean not null default false,
    isactive      boolean not null default false,
    ischecker     boolean not null default false,
    isauditor     boolean not null default false,
    branchid      integer,
    lastlogintime timestamp
);

create table companybranch (
    branchid       integer primary key,
    branchname     varchar(100),
    baseid         integer not null default 0,
    parentbaseid   varchar(50),
    branchcode     varchar(20) not null unique,
    parentbranchid integer,
    iszoro         boolean not null default false,
    nochallanpay   boolean not null default false,
    emailaddress   varchar(100)
);

-- One row per branch and quarter the branch is set up for.
create table deductor (
    branchcode varchar(20) not null,
    quarter    integer not null,
    primary key (branchcode, quarter)
);

-- The one settings row.
create table settings (
    id              integer primary key,
    pan             varchar(10),
    status          integer,
    deductortype    integer,
    modeofpayment   integer,
    roundoff        integer,
    allow92a92b     boolean not null default false,
    enablereference boolean not null default false,
    lockq1          boolean not null default false,
    lockq2          boolean not null default false,
    lockq3          boolean not null default false,
    lockq4          boolean not null default false,
    defaultpan      varchar(10),
    defaultpwd      varchar(50)
);

create table bankcountrycode (
    bankcountryid   integer primary key,
    countryid       integer not null,
    bankcountrycode varchar(10) not null,
    bankcountryname varchar(100)
);

create table taxsection (
    sectionid   integer primary key,
    sectionname varchar(20) not null,
    taxname     varchar(200),
    description varchar(500),
    formid      integer not null
);

create table states (
    stateid   integer primary key,
    statename varchar(100) not null,
    epaystate varchar(100)
);

-- Bulk-copied tables. SqlBulkCopy maps columns by position, so the columns follow the
-- order of the DataTables the import builds (SeldeNix.Import.cs); do not reorder them.

create table deductee (
    slno           integer,
    dedtypeid      integer,
    locationaccess integer,
    name           varchar(200),
    pan            varchar(10),
    address1       varchar(200),
    address2       varchar(200),
    address3       varchar(200),
    address4       varchar(200),
    city           varchar(100),
    referenceno    varchar(50),
    statecode      integer,
    pincode        varchar(10),
    branchcode     varchar(20),
    deducteecode   varchar(2),
    deducteeid     integer generated always as identity primary key   -- not copied: last
);

create table nonemployee (
    serno          integer,
    slnoupdcntr    integer,
    deducteeid     integer,
    dedcode        integer,
    dedtypeid      integer,
    locationaccess integer,
    branchcode     integer
);

create table deductiondetail (
    slno                integer,
    slnoupdcntr         integer,
    deducteeid          integer,
    branchcode          varchar(20),
    formid              integer,
    amount              double precision,
    payment             double precision,
    dedformid           integer,
    taxableincome       double precision,
    parkedat            integer,
    payindicator        integer,
    taxid               integer,
    mode                integer,
    gentype             integer,
    cndttype            integer,
    flgcmb              integer,
    panrate             integer,
    invalidid           integer,
    missingid           integer,
    duplicateid         integer,
    financialyear       varchar(10),
    section206imp       integer,
    deducteecode        integer,
    istaxableincapp     integer,
    flgret              integer,
    isretdone           integer,
    forgenformsflg      integer,
    challanstatus       integer,
    cosystemid          integer,
    cochallanid         integer,
    deducteepaymentmode varchar(50),
    invalidtaxpaiddate  integer,
    month               integer          -- not copied: stamped by usp_tds_updatebglidforzerotds
);

-- Procedures

-- @USERID, @USERNAME: the user with that name when the id is -1, otherwise the user with that id.
create function usp_tds_getspecificuser(userid integer, username text)
returns table (
    userid        integer,
    username      varchar,
    password      varchar,
    issuperadmin  boolean,
    isbranchadmin boolean,
    isactive      boolean,
    ischecker     boolean,
    isauditor     boolean,
    userbranch    varchar,
    userbranchid  integer,
    branchcode    varchar,
    lastlogintime timestamp
)
language sql as $$
    select u.userid, u.username, u.password,
           u.issuperadmin, u.isbranchadmin, u.isactive, u.ischecker, u.isauditor,
           b.branchname, coalesce(u.branchid, 0), b.branchcode, u.lastlogintime
    from users u
    left join companybranch b on b.branchid = u.branchid
    where case when usp_tds_getspecificuser.userid = -1
               then upper(u.username) = upper(usp_tds_getspecificuser.username)
               else u.userid = usp_tds_getspecificuser.userid
          end
    order by u.userid
$$;

create function usp_tds_getdefaultsettings()
returns table (
    id              integer,
    pan             varchar,
    status          integer,
    deductortype    integer,
    modeofpayment   integer,
    roundoff        integer,
    allow92a92b     boolean,
    enablereference boolean,
    lockq1          boolean,
    lockq2          boolean,
    lockq3          boolean,
    lockq4          boolean,
    defaultpan      varchar,
    defaultpwd      varchar
)
language sql as $$
    select s.id, s.pan, s.status, s.deductortype, s.modeofpayment, s.roundoff,
           s.allow92a92b, s.enablereference, s.lockq1, s.lockq2, s.lockq3, s.lockq4,
           s.defaultpan, s.defaultpwd
    from settings s
    order by s.id
    limit 1
$$;

create function usp_tds_getallbankcountrycode()
returns table (bankcountryid integer, countryid integer, bankcountrycode varchar, bankcountryname varchar)
language sql as $$
    select c.bankcountryid, c.countryid, c.bankcountrycode, c.bankcountryname
    from bankcountrycode c
    order by c.bankcountryid
$$;

create function usp_tds_getalltaxsections()
returns table (sectionid integer, sectionname varchar, taxname varchar, description varchar, formid integer)
language sql as $$
    select t.sectionid, t.sectionname, t.taxname, t.description, t.formid
    from taxsection t
    order by t.sectionid
$$;

create function usp_tds_getstates()
returns table (stateid integer, statename varchar, epaystate varchar)
language sql as $$
    select s.stateid, s.statename, s.epaystate
    from states s
    order by s.stateid
$$;

create function usp_tds_getbranchcodesforimport()
returns table (branchid integer, branchcode varchar, branchname varchar)
language sql as $$
    select b.branchid, b.branchcode, b.branchname
    from companybranch b
    order by b.branchid
$$;

create function usp_tds_getcompanybranch()
returns table (
    branchid       integer,
    branchname     varchar,
    baseid         integer,
    parentbaseid   varchar,
    branchcode     varchar,
    parentbranchid integer,
    iszoro         boolean,
    nochallanpay   boolean,
    emailaddress   varchar
)
language sql as $$
    select b.branchid, b.branchname, b.baseid, b.parentbaseid, b.branchcode,
           b.parentbranchid, b.iszoro, b.nochallanpay, b.emailaddress
    from companybranch b
    order by b.branchid
$$;

-- @BRANCHCODES, @QUARTER (short): the listed branch codes that have no deductor row for the
-- quarter. The caller reports every code it gets back as missing.
create function usp_tds_getdeductoridandbranchcode(branchcodes text, quarter smallint)
returns table (branchcode text)
language sql as $$
    select l.code
    from unnest(string_to_array(usp_tds_getdeductoridandbranchcode.branchcodes, ',')) as l(code)
    where l.code <> ''
      and not exists (select 1
                      from deductor dr
                      where dr.branchcode = l.code
                        and dr.quarter = usp_tds_getdeductoridandbranchcode.quarter)
$$;

-- @BRANCHCODES, @QUARTER: the caller passes the selected month in @QUARTER, so the rows
-- counted are those of that month.
create function usp_tds_getdeductionscountf007(branchcodes text, quarter integer)
returns table (branchcode varchar, formid integer, deductioncount integer)
language sql as $$
    select dd.branchcode, dd.formid, count(*)::integer
    from deductiondetail dd
    where dd.branchcode = any (string_to_array(usp_tds_getdeductionscountf007.branchcodes, ','))
      and dd.month = usp_tds_getdeductionscountf007.quarter
    group by dd.branchcode, dd.formid
    order by dd.branchcode, dd.formid
$$;

-- @BRANCHCODES, @PANSTRING, @ISDEDUCTEE: deductees of the listed branches whose PAN is listed
-- or is PANINVALID (what the import stores for a PAN it does not accept); with @ISDEDUCTEE
-- only deductees of type 1.
create function usp_tds_getdeducteeidbasedonnamepanandbranchfennorix(branchcodes text, panstring text, isdeductee boolean)
returns table (deducteeid integer, name varchar, pan varchar, branchcode varchar)
language sql as $$
    select d.deducteeid, d.name, d.pan, d.branchcode
    from deductee d
    where d.branchcode = any (string_to_array(usp_tds_getdeducteeidbasedonnamepanandbranchfennorix.branchcodes, ','))
      and (upper(d.pan) = any (string_to_array(upper(usp_tds_getdeducteeidbasedonnamepanandbranchfennorix.panstring), ','))
           or upper(d.pan) = 'PANINVALID')
      and (not usp_tds_getdeducteeidbasedonnamepanandbranchfennorix.isdeductee or d.dedtypeid = 1)
    order by d.deducteeid
$$;

-- @BRANCHCODES: one row per listed branch that exists, with its highest PAN reference
-- (null when the branch has no deductee).
create function usp_tds_getallnonemployeepanreferencebasedonbranch(branchcodes text)
returns table (branchcode varchar, panreference text)
language sql as $$
    select b.branchcode,
           (select max(d.referenceno) from deductee d where d.branchcode = b.branchcode)
    from companybranch b
    where b.branchcode = any (string_to_array(usp_tds_getallnonemployeepanreferencebasedonbranch.branchcodes, ','))
    order by b.branchcode
$$;

-- @BRANCHCODES, @NAMES, @PANS: the deductees the F007 update assigns, with the columns the
-- update's data adapter fills (ADDRESS5 is the city, STATEID the state code).
create function usp_tds_getalldeducteeidsbasedonnamepan(branchcodes text, names text, pans text)
returns table (
    deducteeid   integer,
    name         varchar,
    pan          varchar,
    panreference varchar,
    address1     varchar,
    address2     varchar,
    address3     varchar,
    address4     varchar,
    address5     varchar,
    pincode      varchar,
    stateid      integer,
    deducteecode varchar
)
language sql as $$
    select d.deducteeid, d.name, d.pan, d.referenceno,
           d.address1, d.address2, d.address3, d.address4, d.city,
           d.pincode, d.statecode, d.deducteecode
    from deductee d
    where d.branchcode = any (string_to_array(usp_tds_getalldeducteeidsbasedonnamepan.branchcodes, ','))
      and upper(d.name) = any (string_to_array(upper(usp_tds_getalldeducteeidsbasedonnamepan.names), ','))
      and upper(d.pan) = any (string_to_array(upper(usp_tds_getalldeducteeidsbasedonnamepan.pans), ','))
    order by d.deducteeid
$$;

-- The data adapter's update command: @DEDUCTEEID (int), @NAME, @PAN, @PANREFERENCE,
-- @ADDRESS1..@ADDRESS5, @PINCODE (varchar), @STATEID (int), @CODE (tinyint). The code is
-- stored as the file's two-digit text ('01'), as the bulk insert stores it.
create function usp_tds_updateexistingdeducteesf007(
    deducteeid   integer,
    name         text,
    pan          text,
    panreference text,
    address1     text,
    address2     text,
    address3     text,
    address4     text,
    address5     text,
    pincode      text,
    stateid      integer,
    code         smallint
)
returns void
language sql as $$
    update deductee d
    set name         = usp_tds_updateexistingdeducteesf007.name,
        pan          = usp_tds_updateexistingdeducteesf007.pan,
        referenceno  = usp_tds_updateexistingdeducteesf007.panreference,
        address1     = usp_tds_updateexistingdeducteesf007.address1,
        address2     = usp_tds_updateexistingdeducteesf007.address2,
        address3     = usp_tds_updateexistingdeducteesf007.address3,
        address4     = usp_tds_updateexistingdeducteesf007.address4,
        city         = usp_tds_updateexistingdeducteesf007.address5,
        pincode      = usp_tds_updateexistingdeducteesf007.pincode,
        statecode    = usp_tds_updateexistingdeducteesf007.stateid,
        deducteecode = lpad(usp_tds_updateexistingdeducteesf007.code::text, 2, '0')
    where d.deducteeid = usp_tds_updateexistingdeducteesf007.deducteeid
$$;

-- @BRANCHCODES: one row per listed branch that exists, with the highest NONEMPLOYEE serial of
-- its deductees (0 when none).
create function usp_tds_getnonempmaxsrno(branchcodes text)
returns table (branchcode varchar, serialno integer)
language sql as $$
    select b.branchcode,
           coalesce((select max(ne.serno)
                     from nonemployee ne
                     join deductee d on d.deducteeid = ne.deducteeid
                     where d.branchcode = b.branchcode), 0)
    from companybranch b
    where b.branchcode = any (string_to_array(usp_tds_getnonempmaxsrno.branchcodes, ','))
    order by b.branchcode
$$;

-- @BRANCHCODES, @QUARTER: the highest deduction serial per branch and form among the rows of
-- the quarter's months (quarter 1 = April to June ... quarter 4 = January to March).
create function usp_tds_gettextfilesdeductionserialno(branchcodes text, quarter integer)
returns table (branchcode varchar, formid integer, serialno integer)
language sql as $$
    select dd.branchcode, dd.formid, max(dd.slno)
    from deductiondetail dd
    where dd.branchcode = any (string_to_array(usp_tds_gettextfilesdeductionserialno.branchcodes, ','))
      and dd.month = any (case usp_tds_gettextfilesdeductionserialno.quarter
                              when 1 then array[4, 5, 6]
                              when 2 then array[7, 8, 9]
                              when 3 then array[10, 11, 12]
                              when 4 then array[1, 2, 3]
                          end)
    group by dd.branchcode, dd.formid
    order by dd.branchcode, dd.formid
$$;

-- @MONTH: stamps the month on the deduction rows the import just wrote (MONTH still empty).
create function usp_tds_updatebglidforzerotds(month integer)
returns void
language sql as $$
    update deductiondetail
    set month = usp_tds_updatebglidforzerotds.month
    where deductiondetail.month is null
$$;

-- Reference rows

insert into settings (id, pan, status, deductortype, modeofpayment, roundoff,
                      allow92a92b, enablereference, lockq1, lockq2, lockq3, lockq4,
                      defaultpan, defaultpwd)
values (1, 'AAACB1234C', 1, 1, 1, 0, false, false, false, false, false, false, 'PANNOTAVBL', '');

insert into bankcountrycode (bankcountryid, countryid, bankcountrycode, bankcountryname) values
    (1, 1, 'US', 'United States of America'),
    (2, 2, 'GB', 'United Kingdom'),
    (3, 3, 'AE', 'United Arab Emirates');

insert into taxsection (sectionid, sectionname, taxname, description, formid) values
    (1, '194A', 'Interest other than interest on securities', '194A - Interest other than interest on securities', 2),
    (2, '195', 'Other sums payable to a non-resident', '195 - Other sums payable to a non-resident', 3);

insert into states (stateid, statename, epaystate) values
    (1, 'ANDAMAN AND NICOBAR ISLANDS', 'ANDAMAN AND NICOBAR ISLANDS'),
    (2, 'ANDHRA PRADESH', 'ANDHRA PRADESH'),
    (3, 'ARUNACHAL PRADESH', 'ARUNACHAL PRADESH'),
    (4, 'ASSAM', 'ASSAM'),
    (5, 'BIHAR', 'BIHAR');
