-- welvivia plug-in tables and procedures (PostgreSQL); timestamps hold UTC
create table bizgazewelvivia_machines (machineid bigserial primary key, machinename text, username text, password text, sshkey text, proxmoxtaskid text, description text,
  noofblocks int not null default 0, machinetype int not null default 0, ram bigint not null default 0, storage bigint not null default 0,
  storageid bigint not null default 0, vmid bigint not null default 0, itemid bigint not null default 0, branchid bigint not null default 0,
  installedappid bigint not null default 0, stageid bigint not null default 0, serverid bigint not null default 0, userid bigint not null default 0,
  blockid bigint not null default 0, marketplaceid bigint not null default 0, firewallgroupid bigint not null default 0, walletid bigint not null default 0,
  orderid bigint not null default 0, tenuretypeid bigint not null default 0, operatingsystemid bigint not null default 0, publicipid bigint not null default 0,
  ippoolid bigint not null default 0, dueamount numeric(18,2) not null default 0, isbackupenabled boolean not null default false,
  duedate timestamp, deleteddate timestamp, onholdeddate timestamp,
  versionguid text default gen_random_uuid()::text, statusid int not null default 1, tenantid bigint not null default 1,
  createdby bigint not null default 0, createddate timestamp default timezone('utc', now()), lastupdatedby bigint not null default 0, lastupdateddate timestamp);
create table bizgazewelvivia_servers (serverid bigserial primary key, servername text, macaddress text, formfactor text, ilo text, username text, password text, hostname text, labelname text,
  availcores int not null default 0, allottedcores bigint not null default 0, numberofcores bigint not null default 0,
  ram numeric(18,2) not null default 0, storage numeric(18,2) not null default 0, itemid bigint not null default 0, installedappid bigint not null default 0,
  firewallid bigint not null default 0, stockid bigint not null default 0, stageid bigint not null default 0, clusterid bigint not null default 0,
  versionguid text default gen_random_uuid()::text, statusid int not null default 1, tenantid bigint not null default 1,
  createdby bigint not null default 0, createddate timestamp default timezone('utc', now()), lastupdatedby bigint not null default 0, lastupdateddate timestamp);
create table bizgazewelvivia_clusters (clusterid bigserial primary key, clustername text, url text, apitoken text, username text, password text, branchid bigint not null default 0,
  versionguid text default gen_random_uuid()::text, statusid int not null default 1, tenantid bigint not null default 1,
  createdby bigint not null default 0, createddate timestamp default timezone('utc', now()), lastupdatedby bigint not null default 0, lastupdateddate timestamp);
create table bizgazewelvivia_ippool (ippoolid bigserial primary key, privateip text, publicip text, gatewayip text, cidrblock int not null default 0,
  userid bigint not null default 0, machineid bigint not null default 0, branchid bigint not null default 0, ipstatus int not null default 5,
  versionguid text default gen_random_uuid()::text, statusid int not null default 1, tenantid bigint not null default 1,
  createdby bigint not null default 0, createddate timestamp default timezone('utc', now()), lastupdatedby bigint not null default 0, lastupdateddate timestamp);
create table bizgazewelvivia_publicips (publicipid bigserial primary key, publicip text, gatewayip text, cidrblock int not null default 0,
  userid bigint not null default 0, machineid bigint not null default 0, countryid bigint not null default 0, branchid bigint not null default 0,
  ipstatus int not null default 5, versionguid text default gen_random_uuid()::text, statusid int not null default 1);
create table bizgazewelvivia_storages (storageid bigserial primary key, serverid bigint not null default 0, storagename text,
  availablestorage numeric(18,2) not null default 0, consumedstorage numeric(18,2) not null default 0);
create table bizgazewelvivia_operatingsystems (operatingsystemid bigserial primary key, operatingsystemname text, osfilename text, osiconpath text, ostype text, groupname text,
  numberofbits int not null default 0, imagesize numeric not null default 0);
create table bizgazewelvivia_firewalls (firewallid bigserial primary key, firewallname text, firewallip text, firewallusername text, firewallpassword text, rackposition text, apitoken text,
  versionguid text default gen_random_uuid()::text, statusid int not null default 1);
create table bizgazewelvivia_firewallgroups (firewallgroupid bigserial primary key, groupname text, description text, contactid bigint not null default 0,
  machinesadded text, machinesremoved text);
create table bizgazewelvivia_firewallrules (firewallruleid bigserial primary key, firewallgroupid bigint not null default 0, description text, src text, dst text, srcport text, destport text,
  ruletype int not null default 0, statusid int not null default 1, trakerid text default '');
create table bizgazewelvivia_firewallruletrackers (firewallruletrackerid bigserial primary key, firewallruleid bigint not null default 0, machineid bigint not null default 0,
  trackerid text, destport text, srcport text);
create table bizgazewelvivia_machinebackups (machinebackupid bigserial primary key, machineid bigint not null default 0, backupdate timestamp, backupfilename text, processid text,
  backupname text, code text, seriesid bigint not null default 0);
create table bizgazewelvivia_notificationthresholds (notificationthresholdid bigserial primary key, machineid bigint not null default 0, contactid bigint not null default 0,
  cpuusage numeric not null default 0, diskiorate numeric not null default 0, transferquota numeric not null default 0,
  incomingtraffic numeric not null default 0, outboundtraffic numeric not null default 0);
create table bizgazewelvivia_payments (paymentid bigserial primary key, paymentno text, seriesid bigint not null default 0, contactid bigint not null default 0, orderid bigint not null default 0,
  reforderid text, orderstatus text, currencytype text, totalamount numeric(18,2) not null default 0, totalorderamount numeric(18,2) not null default 0,
  walletgroupid bigint not null default 0, walletid bigint not null default 0, machineobject text, isamtadjusted boolean not null default false,
  paymentresponse text, bankreference text);
create table bizgazewelvivia_usercurrencies (usercurrencyid bigserial primary key, userid bigint not null default 0, currencyid bigint not null default 0);
create table bizgazewelvivia_tenuretypes (tenuretypeid bigserial primary key, tenuretypename text, noofdays int not null default 0);
create table bizgazewelvivia_blocks (blockid bigserial primary key, blockname text, ram numeric not null default 0, storage numeric not null default 0, productid bigint not null default 0);
create table bizgazewelvivia_marketplace (marketplaceid bigserial primary key, appname text, appversion text, icon text, os text, osobj text, script text);
create procedure proc_deletemachinebackups(p_processid text) language sql as $$
  delete from bizgazewelvivia_machinebackups where processid = p_processid $$;
create procedure proc_deletefirewallrules(p_firewallgroupid bigint) language sql as $$
  delete from bizgazewelvivia_firewallrules where firewallgroupid = p_firewallgroupid;
  delete from bizgazewelvivia_firewallgroups where firewallgroupid = p_firewallgroupid $$;
