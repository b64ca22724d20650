-- Stand-in for the host platform: the host tables the plug-in touches (PostgreSQL), then the stand-in's own bookkeeping
create table unibase_stages (stageid bigserial primary key, stagestatusid bigint not null default 0, stagename text, installedappid bigint not null default 0,
  active text default '1', isactive text default '1');
create table unibase_stagestatus (stagestatusid bigserial primary key, refstatusid int not null default 0, stagestatusname text);
create table unibase_currency (currencyid bigserial primary key, currencyname text, currencyvalue numeric not null default 0, currencysymbol text, countryid bigint not null default 0);
create table unibasecmn_users (userid bigserial primary key, username text, phonenumber text, emailaddress text, cin text, unibaseid text, installedappid bigint not null default 0);
create table unibasecmn_tags (tagid bigserial primary key, taggroupid bigint not null default 0, tagcategoryid bigint not null default 0, parentid bigint not null default 0, parentrootid bigint not null default 0);
create table unibasecmn_tagcategories (tagcategoryid bigserial primary key, categoryname text);
create table unibasecmn_taggroups (taggroupid bigserial primary key, groupname text);
create table unibasecmn_tagitems (tagitemid bigserial primary key, tagid bigint not null default 0, refid bigint not null default 0, tenantid bigint not null default 1);
create table unibasecmn_groupwisetags (groupwisetagid bigserial primary key, refid bigint not null default 0, taggroupid bigint not null default 0, tenantid bigint not null default 1);
create table unibasepermissions_userroles (userroleid bigserial primary key, userid bigint not null default 0, installedappid bigint not null default 0, roleid bigint not null default 0);
create table bizgazecmn_lobs (lobid bigserial primary key, taggroupid bigint not null default 0);
create table bizgazecrm_branches (branchid bigint primary key, branchname text, branchurl text, apitoken text);
create table bizgazecrm_contacts (contactid bigint primary key, contactname text, cin text, userid bigint not null default 0, installedappid bigint not null default 0,
  stageid bigint not null default 0, defaultaddressid bigint not null default 0, defaultbranchid bigint not null default 0,
  defaultemailid bigint not null default 0, defaultnumberid bigint not null default 0);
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
  ticketgroupid bigint not null default 0, installedappid bigint not null default 0, createdby bigint not null default 0);
create table bizgazetransact_dcs (dcid bigserial primary key, dctypeid int not null default 0, shipbranchid bigint not null default 0, shiptoaddressid bigint not null default 0, stageid bigint not null default 0);
create table bizgazetransact_dcitems (dcitemid bigserial primary key, dcid bigint not null default 0, itemid bigint not null default 0);
create table bizgazetransact_stocks (stockid bigserial primary key, inwarddcitemid bigint not null default 0, serialno text);
create table bizgazetransact_items (itemid bigserial primary key, itemname text, productid bigint not null default 0, packcount numeric not null default 1);
create table bizgazetransact_pricelists (pricelistid bigserial primary key, statusid int not null default 1, pricelistdate timestamp, currencyid bigint not null default 0,
  tenuretypeid bigint not null default 0, lobid bigint not null default 0, ispoints boolean not null default false);
create table bizgazetransact_pricevalues (pricelistid bigint not null default 0, itemid bigint not null default 0, listprice numeric(18,2) not null default 0);
create table bizgazetransact_planitems (planid bigint not null default 0, itemid bigint not null default 0);
create table bizgazetransact_plans (planid bigserial primary key, offerid bigint not null default 0);
create table bizgazetransact_offers (offerid bigserial primary key);
create table bizgazetransact_offercontacts (offerid bigint not null default 0);
create table bizgazetransact_planvolumes (planid bigint not null default 0, payoutvalue numeric not null default 0);
create table bizgazetransact_orders (orderid bigserial primary key, orderno text, totalamount numeric(18,2) not null default 0, taxamount numeric(18,2) not null default 0,
  stageid bigint not null default 0, orderstatusid int not null default 0);
create table bizgazetransact_invoices (invoiceid bigserial primary key, orderid bigint not null default 0, versionguid text default gen_random_uuid()::text,
  installedappid bigint not null default 0, stageid bigint not null default 0, createddate timestamp default timezone('utc', now()), lastupdateddate timestamp);
create table bizgazetransact_wallets (walletid bigserial primary key, walletno text, wallettypeid int not null default 0, contactid bigint not null default 0,
  walletgroupid bigint not null default 0, walletvalue numeric(18,2) not null default 0, versionguid text default gen_random_uuid()::text);
create table bizgazetransact_walletgroups (walletgroupid bigserial primary key, walletgroupname text);
create table bizgazetransact_itemavailability (itemid bigint not null default 0);
-- stand-in bookkeeping
create table unibase_apps (installedappid bigserial primary key, appkeyid bigint not null default 0, uniquename text unique, apptitle text, tablename text);
create table unibase_forms (formid bigserial primary key, uniquename text unique, tablename text, pkcolumn text, installedappid bigint not null default 0);
create table unibase_formactions (formactionid bigserial primary key, formuniquename text, providerclass text, actiontype int not null default 1);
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
-- issue 4: catalogue, prices, look-ups
-- issue 5: orders, payments, wallets, invoices
-- issue 6: machine lifecycle
-- issue 7: backups, firewall groups, thresholds
-- issue 8: form action providers
-- issue 9: billing profiles, tickets, support
create table if not exists bizgazesupport_ticketgroups (ticketgroupid bigserial primary key, groupname text, code text, queuetype text, parentgroupid bigint, supportsettingid bigint not null default 0,
  appid bigint not null default 0, tagid bigint not null default 0, lobid bigint not null default 0, statusid int not null default 1);
create table if not exists bizgazesupport_ticketgroupusers (ticketgroupid bigint not null default 0, userid bigint not null default 0);
create table if not exists bizgazesupport_categorygroups (type bigint not null default 0, category bigint not null default 0, groupid bigint not null default 0);
create table if not exists bizgazesupport_issues (issueid bigserial primary key, issuename text, code text, groupcode text, parentid bigint not null default 0, appid bigint not null default 0,
  ticketimpactid bigint not null default 0, stagestatusid bigint not null default 0, tickettypeid bigint not null default 0, ticketcategoryid bigint not null default 0,
  problemdescriptionid bigint not null default 0, diagnosticsmessage text);
create table if not exists bizgazesupport_ticketissues (ticketissueid bigserial primary key, ticketid bigint not null default 0, issueid bigint not null default 0, installedappid bigint not null default 0,
  parentname text, subname text, supportsettingid bigint not null default 0, userrolekey bigint not null default 0);
create table if not exists bizgazesupport_knowledgemappings (mappingid bigserial primary key, issueid bigint not null default 0, articleid bigint not null default 0, isactive boolean not null default true);
create table if not exists bizgazesupport_ticketarticles (ticketid bigint not null default 0, articleid bigint not null default 0);
create table if not exists bizgazesupport_helpsettings (helpsettingid bigserial primary key, branchid bigint not null default 0, roleid bigint not null default 0, value bigint not null default 0);
create table if not exists bizgazesupport_smsemailrecords (recordid bigserial primary key, ticketid bigint not null default 0, contactid bigint not null default 0, issms boolean not null default false,
  priorityid bigint not null default 0, createdby bigint not null default 0);
create table if not exists bizgazesupport_tickettags (tickettagid bigserial primary key, ticketid bigint not null default 0, groupname text, tagvalue text, userrolekey bigint not null default 0);
create table if not exists unibasepermissions_roles (roleid bigserial primary key, rolename text, isadmin boolean not null default false);
create table if not exists unibase_statecategories (statecategoryid bigserial primary key, name text, stageid bigint not null default 0);
create table if not exists bizgazecrm_contactparents (contactid bigint not null default 0, parentid bigint not null default 0, userid bigint not null default 0, isfromdefaultportal boolean not null default true);
alter table unibasecmn_tags add column if not exists tagname text;
alter table unibasecmn_tagcategories add column if not exists appid bigint not null default 0;
alter table unibasecmn_tagcategories add column if not exists entityname text;
alter table bizgazesupport_tickets add column if not exists description text;
alter table bizgazesupport_tickets add column if not exists priorityid bigint not null default 0;
alter table bizgazesupport_tickets add column if not exists documentid text;
create table if not exists unibase_followers (followerid bigserial primary key, followid bigint not null default 0, userid bigint not null default 0);
insert into unibase_apps (installedappid, appkeyid, uniquename, apptitle, tablename) values (901, 901, 'Bizgaze_Extension_Support_Support_App_Support', 'Support', 'bizgazesupport_tickets');
insert into unibase_forms (formid, uniquename, tablename, pkcolumn, installedappid) values (901, 'Bizgaze_Extension_Support_Support_App_Support_CreateForm', 'bizgazesupport_tickets', 'ticketid', 901);
insert into unibase_series (seriesid, installedappid, appkeyid, prefix, nextnumber) values (901, 901, 901, 'TKT-', 1);
insert into unibase_formactions (formuniquename, providerclass, actiontype) values
  ('Bizgaze_Extension_Support_Support_App_Support_CreateForm', 'Welvivia.Providers.ActionProviders.SupportPreActionProvider', 1);
