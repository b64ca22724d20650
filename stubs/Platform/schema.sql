-- Stand-in for the host platform: the host tables the plug-in touches (PostgreSQL), then the stand-in's own bookkeeping
create table unibase_stages (stageid bigserial primary key, stagestatusid bigint not null default 0, stagename text, installedappid bigint not null default 0,
  isactive text default '1');
create table unibase_stagestatus (stagestatusid bigserial primary key, refstatusid int not null default 0, stagestatusname text);
create table unibase_currency (currencyid bigserial primary key, currencyname text, currencyvalue numeric not null default 0, currencysymbol text, countryid bigint not null default 0);
create table unibasecmn_users (userid bigserial primary key, username text, phonenumber text, emailaddress text, cin text, unibaseid text, installedappid bigint not null default 0,
  defaulttenantid bigint not null default 0, isanonymous boolean not null default false);
create table unibasecmn_tags (tagid bigserial primary key, taggroupid bigint not null default 0, tagcategoryid bigint not null default 0, parentid bigint not null default 0, parentrootid bigint not null default 0,
  tagname text);
create table unibasecmn_tagcategories (tagcategoryid bigserial primary key, categoryname text, appid bigint not null default 0, entityname text);
create table unibasecmn_taggroups (taggroupid bigserial primary key, groupname text);
create table unibasecmn_tagitems (tagitemid bigserial primary key, tagid bigint not null default 0, refid bigint not null default 0, tenantid bigint not null default 1);
create table unibasecmn_groupwisetags (groupwisetagid bigserial primary key, refid bigint not null default 0, taggroupid bigint not null default 0, tenantid bigint not null default 1);
create table unibasepermissions_userroles (userroleid bigserial primary key, userid bigint not null default 0, installedappid bigint not null default 0, roleid bigint not null default 0);
create table bizgazecmn_lobs (lobid bigserial primary key, taggroupid bigint not null default 0);
create table bizgazecrm_branches (branchid bigint primary key, branchname text, branchurl text, apitoken text, companyid bigint not null default 0, statusid int not null default 1);
create sequence bizgazecrm_contacts_contactid_seq start 800000;
create table bizgazecrm_contacts (contactid bigint primary key default nextval('bizgazecrm_contacts_contactid_seq'), contactname text, cin text, userid bigint not null default 0, installedappid bigint not null default 0,
  stageid bigint not null default 0, defaultaddressid bigint not null default 0, defaultbranchid bigint not null default 0,
  defaultemailid bigint not null default 0, defaultnumberid bigint not null default 0, branchid bigint not null default 0);
create table bizgazecrm_contactaddress (contactaddressid bigserial primary key, aliasname text, zipcode text, addressline1 text, addressname text,
  cityid bigint not null default 0, contactid bigint not null default 0, gstindetailid bigint not null default 0);
create table bizgazecrm_contactemails (contactemailid bigserial primary key, contactid bigint not null default 0, installedappid bigint not null default 0, emailaddress text);
create table bizgazecrm_contactnumbers (contactnumberid bigserial primary key, contactid bigint not null default 0, installedappid bigint not null default 0, phonenumber text);
create table bizgazecrm_contactseriessettings (contactseriesid bigserial primary key, appinstalledappid bigint not null default 0, createddate timestamp default timezone('utc', now()));
create table bizgazecrm_countries (countryid bigserial primary key, countryname text);
create table bizgazecrm_states (stateid bigserial primary key, countryid bigint not null default 0);
create table bizgazecrm_districts (districtid bigserial primary key, stateid bigint not null default 0);
create table bizgazecrm_cities (cityid bigserial primary key, districtid bigint not null default 0);
create table bizgazecrm_designations (designationid bigserial primary key, appliedtypeid int not null default 0);
create table bizgazecrm_gstindetails (gstindetailid bigserial primary key, contactid bigint not null default 0, gstinno text, gstvalidfromdate timestamp, gstvalidtodate timestamp);
create table bizgazecrm_managers (managerid bigserial primary key, employeeid bigint not null default 0, contactaddressid bigint not null default 0, lobid bigint not null default 0);
create table bizgazecrm_organizations (organizationid bigserial primary key, organizationtypeid int not null default 0, defaultorgcontactid bigint not null default 0,
  installedappid bigint not null default 0, stageid bigint not null default 0);
create table bizgazecrm_orgcontacts (orgcontactid bigint primary key, orgid bigint not null default 0, designationid bigint not null default 0, installedappid bigint not null default 0,
  statusid int not null default 1, tenantid bigint not null default 1);
create table bizgazecrm_userbranches (userbranchid bigserial primary key, userid bigint not null default 0, branchid bigint not null default 0, statusid int not null default 1, ownerid bigint not null default 0);
create table bizgazesupport_tickets (ticketid bigserial primary key, ticketno text, latitude text, longitude text, contactid bigint not null default 0, tagid bigint not null default 0,
  ticketgroupid bigint not null default 0, installedappid bigint not null default 0, createdby bigint not null default 0, description text, priorityid bigint not null default 0, documentid text);
create table bizgazetransact_dcs (dcid bigserial primary key, dctypeid int not null default 0, shipbranchid bigint not null default 0, shiptoaddressid bigint not null default 0, stageid bigint not null default 0);
create table bizgazetransact_dcitems (dcitemid bigserial primary key, dcid bigint not null default 0, itemid bigint not null default 0,
  packs numeric not null default 0, in_deliveredqty numeric not null default 0);
create table bizgazetransact_stocks (stockid bigserial primary key, inwarddcitemid bigint not null default 0, serialno text,
  itemid bigint not null default 0, stockstatusid int not null default 0, stocktypeid int not null default 0, quantity numeric not null default 0, stageid bigint not null default 0);
create table bizgazetransact_items (itemid bigserial primary key, itemname text, productid bigint not null default 0, packcount numeric not null default 1,
  taxgroupid bigint not null default 0, sku text, enableserialno boolean not null default false, seriestypeid int not null default 0, snoseriesid bigint not null default 0);
create table bizgazetransact_pricelists (pricelistid bigserial primary key, statusid int not null default 1, pricelistdate timestamp, currencyid bigint not null default 0,
  tenuretypeid bigint not null default 0, lobid bigint not null default 0, ispoints boolean not null default false);
create table bizgazetransact_pricevalues (pricelistid bigint not null default 0, itemid bigint not null default 0, listprice numeric(18,2) not null default 0);
create table bizgazetransact_planitems (planid bigint not null default 0, itemid bigint not null default 0);
create table bizgazetransact_plans (planid bigserial primary key, offerid bigint not null default 0);
create table bizgazetransact_offers (offerid bigserial primary key);
create table bizgazetransact_offercontacts (offerid bigint not null default 0);
create table bizgazetransact_planvolumes (planid bigint not null default 0, payoutvalue numeric not null default 0);
create table bizgazetransact_orders (orderid bigserial primary key, orderno text, totalamount numeric(18,2) not null default 0, taxamount numeric(18,2) not null default 0,
  stageid bigint not null default 0, orderstatusid int not null default 0,
  installedappid bigint not null default 0, organizationid bigint not null default 0, branchid bigint not null default 0, lobid bigint not null default 0, description text, versionguid text default gen_random_uuid()::text);
create table bizgazetransact_invoices (invoiceid bigserial primary key, orderid bigint not null default 0, versionguid text default gen_random_uuid()::text,
  installedappid bigint not null default 0, stageid bigint not null default 0, createddate timestamp default timezone('utc', now()), lastupdateddate timestamp,
  totalamount numeric(18,2) not null default 0, taxamount numeric(18,2) not null default 0, systemnotes text);
create table bizgazetransact_wallets (walletid bigserial primary key, walletno text, wallettypeid int not null default 0, contactid bigint not null default 0,
  walletgroupid bigint not null default 0, walletvalue numeric(18,2) not null default 0, versionguid text default gen_random_uuid()::text);
create table bizgazetransact_walletgroups (walletgroupid bigserial primary key, walletgroupname text);
create table bizgazetransact_itemavailability (itemid bigint not null default 0);
-- stand-in bookkeeping
create table unibase_apps (installedappid bigserial primary key, appkeyid bigint not null default 0, uniquename text unique, apptitle text, tablename text);
create table unibase_forms (formid bigserial primary key, uniquename text unique, tablename text, pkcolumn text, installedappid bigint not null default 0);
create table unibase_formactions (formactionid bigserial primary key, formuniquename text, providerclass text, actiontype int not null default 1, actionstate int not null default 0);
create table unibase_formtables (formtableid bigserial primary key, formuniquename text, tablename text, pkcolumn text);
create table unibase_series (seriesid bigserial primary key, installedappid bigint not null default 0, appkeyid bigint not null default 0, prefix text, nextnumber bigint not null default 1);
create table unibase_audits (auditid bigserial primary key, refguid text, installedappid bigint not null default 0, oldstageid bigint not null default 0, stageid bigint not null default 0,
  message text, createdby bigint not null default 0, createddate timestamp default timezone('utc', now()));
create table unibase_reminders (reminderid bigserial primary key, remindertypeid int not null default 0, reminderstatusid int not null default 0, fromuserid bigint not null default 0,
  fromusername text, fromunibaseid text, touserid bigint not null default 0, tousername text, subject text, message text, reminderdate timestamp);
create table stub_outsideservice (kind text, key text, state jsonb, primary key (kind, key));
create table unibase_collections (collection text, document jsonb);
insert into unibase_apps (installedappid, appkeyid, uniquename, apptitle, tablename) values (1, 1, 'Bizgaze_WelviVia_Servers_Machines_App_Machines', 'Machines', 'bizgazewelvivia_machines');
insert into unibase_stagestatus (stagestatusid, refstatusid, stagestatusname) select n, n, s from unnest(array['Create','Configure','PreStart','Start','PreStop','Stop',
  'Reboot','Reinstall','PreDelete','Delete','Failed','Onhold']) with ordinality as t(s, n);
insert into unibase_stages (stageid, stagestatusid, stagename, installedappid) select stagestatusid, stagestatusid, stagestatusname, 1 from unibase_stagestatus;
insert into unibase_currency (currencyid, currencyname, currencyvalue, currencysymbol) values (1, 'INR', 1, 'Rs');
insert into unibasecmn_users (userid, username) values (1, 'admin');
select setval(pg_get_serial_sequence(t, c), 100) from (values ('unibase_apps','installedappid'), ('unibase_stagestatus','stagestatusid'), ('unibase_stages','stageid'),
  ('unibase_currency','currencyid'), ('unibasecmn_users','userid')) v(t, c);
-- catalogue, prices, look-ups
create table bizgazetransact_taxgroups (taxgroupid bigserial primary key, taxgroupname text);
create table bizgazetransact_taxes (taxid bigserial primary key, taxgroupid bigint not null default 0, displaytext text, rate numeric(18,2) not null default 0);
create table bizgazetransact_walletpayouts (walletpayoutid bigserial primary key, walletid bigint not null default 0, payoutvalue numeric(18,2) not null default 0,
  requesttype int not null default 0, description text, payoutdate timestamp default timezone('utc', now()));
-- orders, payments, wallets, invoices
create table bizgazetransact_orderitems (orderitemid bigserial primary key, orderid bigint not null default 0, itemid bigint not null default 0,
  quantity numeric not null default 0, unitprice numeric(18,2) not null default 0);
create table bizgazetransact_walletpayoutrequests (payoutrequestid bigserial primary key, contactid bigint not null default 0, walletid bigint not null default 0,
  redeemvalue numeric(18,2) not null default 0, walletvalue numeric(18,2) not null default 0, requesttype int not null default 0,
  paymentamount numeric(18,2) not null default 0, description text, payoutrequestdate timestamp);
create table bizgazetransact_pricecodes (pricecodeid bigserial primary key, isitemwise boolean not null default false, percentage numeric not null default 0, fixedvalue numeric not null default 0);
create table bizgazetransact_contactpricecodes (contactid bigint not null default 0, lobid bigint not null default 0, pricecodeid bigint not null default 0);
create table unibase_printproviders (uniquekey text primary key, tablename text, pkcolumn text);
insert into unibase_printproviders values ('welviviasalesinvoice', 'bizgazetransact_invoices', 'invoiceid');
insert into unibase_apps (appkeyid, uniquename, apptitle, tablename) values (2, 'Bizgaze_Extension_Transact_SalesOrder_App_SalesOrder', 'Sales Order', 'bizgazetransact_orders'),
  (3, 'Bizgaze_Extension_Transact_SalesInvoice_App_SalesInvoice', 'Sales Invoice', 'bizgazetransact_invoices'),
  (4, 'Bizgaze_WelviVia_Servers_WelviviaPayments_App_WelviviaPayments', 'Payments', 'bizgazewelvivia_payments'), (5, 'Bizgaze_Transact_Wallet_App_Wallet', 'Wallets', 'bizgazetransact_wallets');
insert into unibase_stages (stagestatusid, stagename, installedappid) select s.id, s.name, a.installedappid from unibase_apps a,
  (values (1, 'Open'), (2, 'Failed'), (4, 'Closed'), (6, 'Provisioning')) s(id, name) where a.uniquename = 'Bizgaze_Extension_Transact_SalesOrder_App_SalesOrder';
insert into unibase_stages (stagestatusid, stagename, installedappid) select s.id, s.name, a.installedappid from unibase_apps a,
  (values (1, 'Draft'), (3, 'Approved'), (6, 'Closed')) s(id, name) where a.uniquename = 'Bizgaze_Extension_Transact_SalesInvoice_App_SalesInvoice';
insert into unibase_series (installedappid, appkeyid, prefix) select installedappid, appkeyid, p from unibase_apps,
  (values ('Bizgaze_Extension_Transact_SalesOrder_App_SalesOrder', 'SO-'), ('Bizgaze_WelviVia_Servers_WelviviaPayments_App_WelviviaPayments', 'PAY-')) v(n, p) where uniquename = n;
insert into unibase_forms (uniquename, tablename, pkcolumn, installedappid) select f, t, k, a.installedappid from unibase_apps a, (values
  ('Bizgaze_Transact_Wallet_App_Wallet_CreateForm', 'bizgazetransact_wallets', 'walletid', 'Bizgaze_Transact_Wallet_App_Wallet'),
  ('Bizgaze_WelviVia_Servers_WelviviaPayments_App_WelviviaPayments_CreateForm', 'bizgazewelvivia_payments', 'paymentid', 'Bizgaze_WelviVia_Servers_WelviviaPayments_App_WelviviaPayments'),
  ('Bizgaze_Extension_Transact_SalesInvoice_App_SalesInvoice_CreateForm', 'bizgazetransact_invoices', 'invoiceid', 'Bizgaze_Extension_Transact_SalesInvoice_App_SalesInvoice')) v(f, t, k, n)
  where a.uniquename = v.n;
-- machine lifecycle
insert into unibase_forms (uniquename, tablename, pkcolumn, installedappid) values ('Bizgaze_WelviVia_Servers_Machines_App_Machines_CreateForm', 'bizgazewelvivia_machines', 'machineid', 1);
insert into unibase_formactions (formuniquename, providerclass, actiontype) values
  ('Bizgaze_WelviVia_Servers_Machines_App_Machines_CreateForm', 'WelviVia.Providers.ActionProviders.MachinePreActionProvider', 1),
  ('Bizgaze_WelviVia_Servers_Machines_App_Machines_CreateForm', 'WelviVia.Providers.ActionProviders.MachinePostActionProvider', 2);
insert into unibase_series (installedappid, appkeyid, prefix, nextnumber) values (1, 1, '', 5001);
insert into unibase_apps (appkeyid, uniquename, apptitle, tablename) values (2, 'Bizgaze_WelviVia_Servers_Servers_App_Servers', 'Servers', 'bizgazewelvivia_servers');
with s as (insert into unibase_stagestatus (refstatusid, stagestatusname) select n, s from unnest(array['Start','Stop','Reboot','Critical','Delete','Create','Configure','Online','Offline'])
  with ordinality as t(s, n) returning stagestatusid, stagestatusname)
insert into unibase_stages (stagestatusid, stagename, installedappid) select s.stagestatusid, s.stagestatusname, a.installedappid from s, unibase_apps a
  where a.uniquename = 'Bizgaze_WelviVia_Servers_Servers_App_Servers';
-- backups, firewall groups, thresholds
insert into unibase_apps (appkeyid, uniquename, apptitle, tablename) values (0, 'Bizgaze_WelviVia_Servers_MachinesBackups_App_MachinesBackups', 'Machines Backups', 'bizgazewelvivia_machinebackups'),
  (0, 'Bizgaze_WelviVia_Servers_FirewallGroups_App_FirewallGroups', 'Firewall Groups', 'bizgazewelvivia_firewallgroups');
insert into unibase_series (installedappid, prefix) select installedappid, 'MB' from unibase_apps where uniquename = 'Bizgaze_WelviVia_Servers_MachinesBackups_App_MachinesBackups';
insert into unibase_forms (uniquename, tablename, pkcolumn, installedappid) select a.uniquename || '_CreateForm', a.tablename, f.pk, a.installedappid from unibase_apps a
  join (values ('Bizgaze_WelviVia_Servers_MachinesBackups_App_MachinesBackups', 'machinebackupid'), ('Bizgaze_WelviVia_Servers_FirewallGroups_App_FirewallGroups', 'firewallgroupid')) f(app, pk) on f.app = a.uniquename;
insert into unibase_forms (uniquename, tablename, pkcolumn, installedappid) values ('Bizgaze_WelviVia_Servers_Machines_App_Notifications_CreateForm', 'bizgazewelvivia_notificationthresholds', 'notificationthresholdid', 1);
insert into unibase_formactions (formuniquename, providerclass, actiontype) values ('Bizgaze_WelviVia_Servers_FirewallGroups_App_FirewallGroups_CreateForm', 'WelviVia.Providers.ActionProviders.FirewallGroupsPostActionProvider', 2);
-- form action providers
insert into unibase_forms (formid, uniquename, tablename, pkcolumn) values (801, 'Bizgaze_WelviVia_Servers_IPPool_App_IPPool_CreateForm', 'bizgazewelvivia_ippool', 'ippoolid'),
  (802, 'Bizgaze_WelviVia_Servers_MarketPlace_App_MarketPlace_CreateForm', 'bizgazewelvivia_marketplace', 'marketplaceid'),
  (803, 'Bizgaze_Extension_Transact_InwardDc_App_InwardDc_CreateForm', 'bizgazetransact_dcs', 'dcid'),
  (804, 'Bizgaze_Platform_Crm_Customers_App_Customers_CreateForm', 'bizgazecrm_contacts', 'contactid');
insert into unibase_formactions (formactionid, formuniquename, providerclass, actiontype) values
  (801, 'Bizgaze_WelviVia_Servers_IPPool_App_IPPool_CreateForm', 'WelviVia.Providers.ActionProviders.IPPoolPreActionProvider', 1),
  (802, 'Bizgaze_WelviVia_Servers_MarketPlace_App_MarketPlace_CreateForm', 'Welvivia.Providers.ActionProviders.MarketPlacePostActionProvider', 2),
  (803, 'Bizgaze_Extension_Transact_InwardDc_App_InwardDc_CreateForm', 'WelviVia.Providers.ActionProviders.GenerateSerialNumbersPostActionProvider', 2),
  (804, 'Bizgaze_Platform_Crm_Customers_App_Customers_CreateForm', 'WelviVia.Providers.ActionProviders.WelviviaCustomerPreActionProvider', 1),
  (805, 'Bizgaze_Platform_Crm_Customers_App_Customers_CreateForm', 'WelviVia.Providers.ActionProviders.WelviviaCustomerPostActionProvider', 2);
create table unibase_followers (followerid bigserial primary key, followid bigint not null default 0, userid bigint not null default 0);
create table bizgazetransact_pricecoderules (pricecoderuleid bigserial primary key, lobid bigint not null default 0, pricecodeid bigint not null default 0);
-- billing profiles, tickets, support
create table bizgazesupport_ticketgroups (ticketgroupid bigserial primary key, groupname text, code text, queuetype text, parentgroupid bigint, supportsettingid bigint not null default 0,
  appid bigint not null default 0, tagid bigint not null default 0, lobid bigint not null default 0, statusid int not null default 1);
create table bizgazesupport_ticketgroupusers (ticketgroupid bigint not null default 0, userid bigint not null default 0);
create table bizgazesupport_categorygroups (type bigint not null default 0, category bigint not null default 0, groupid bigint not null default 0);
create table bizgazesupport_issues (issueid bigserial primary key, issuename text, code text, groupcode text, parentid bigint not null default 0, appid bigint not null default 0,
  ticketimpactid bigint not null default 0, stagestatusid bigint not null default 0, tickettypeid bigint not null default 0, ticketcategoryid bigint not null default 0,
  problemdescriptionid bigint not null default 0, diagnosticsmessage text);
create table bizgazesupport_ticketissues (ticketissueid bigserial primary key, ticketid bigint not null default 0, issueid bigint not null default 0, installedappid bigint not null default 0,
  parentname text, subname text, supportsettingid bigint not null default 0, userrolekey bigint not null default 0);
create table bizgazesupport_knowledgemappings (mappingid bigserial primary key, issueid bigint not null default 0, articleid bigint not null default 0, isactive boolean not null default true);
create table bizgazesupport_ticketarticles (ticketid bigint not null default 0, articleid bigint not null default 0);
create table bizgazesupport_helpsettings (helpsettingid bigserial primary key, branchid bigint not null default 0, roleid bigint not null default 0, value bigint not null default 0);
create table bizgazesupport_smsemailrecords (recordid bigserial primary key, ticketid bigint not null default 0, contactid bigint not null default 0, issms boolean not null default false,
  priorityid bigint not null default 0, createdby bigint not null default 0);
create table bizgazesupport_tickettags (tickettagid bigserial primary key, ticketid bigint not null default 0, groupname text, tagvalue text, userrolekey bigint not null default 0);
create table unibasepermissions_roles (roleid bigserial primary key, rolename text, isadmin boolean not null default false);
create table unibase_statecategories (statecategoryid bigserial primary key, name text, stageid bigint not null default 0);
create table bizgazecrm_contactparents (contactid bigint not null default 0, parentid bigint not null default 0, userid bigint not null default 0, isfromdefaultportal boolean not null default true);
insert into unibase_apps (installedappid, appkeyid, uniquename, apptitle, tablename) values (901, 901, 'Bizgaze_Extension_Support_Support_App_Support', 'Support', 'bizgazesupport_tickets');
insert into unibase_forms (formid, uniquename, tablename, pkcolumn, installedappid) values (901, 'Bizgaze_Extension_Support_Support_App_Support_CreateForm', 'bizgazesupport_tickets', 'ticketid', 901);
insert into unibase_series (seriesid, installedappid, appkeyid, prefix, nextnumber) values (901, 901, 901, 'TKT-', 1);
insert into unibase_forms (formid, uniquename, tablename, pkcolumn, installedappid) values (902, 'Bizgaze_Extension_Support_Support_App_Support_RequestForm', 'bizgazesupport_tickets', 'ticketid', 901);
insert into unibase_formtables (formuniquename, tablename, pkcolumn) select 'Bizgaze_Extension_Support_Support_App_Support_RequestForm', t, t2 from (values ('bizgazecrm_contacts', 'contactid'),
  ('bizgazecrm_contactemails', 'contactemailid'), ('bizgazecrm_contactnumbers', 'contactnumberid'), ('bizgazecrm_organizations', 'organizationid')) v(t, t2);
insert into unibase_formactions (formuniquename, providerclass, actiontype, actionstate) values
  ('Bizgaze_Extension_Support_Support_App_Support_RequestForm', 'Welvivia.Providers.ActionProviders.SupportPreActionProvider', 1, 1),
  ('Bizgaze_Extension_Support_Support_App_Support_RequestForm', 'Welvivia.Providers.ActionProviders.SupportPostActionProvider', 2, 0);
