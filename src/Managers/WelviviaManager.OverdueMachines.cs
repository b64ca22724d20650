/*
 * Finds hire machines whose wallet balance is below the amount due and moves them through overdue
 * stages, reporting the outcome for each machine. Each public action builds one SQL select over
 * machines joined to users, wallets, stages and stage statuses, then handles each returned machine
 * id in turn by blocking on the manager helpers MachineActionAsync and UpdateMachineStageAsync.
 * Results are split by response status into success and error lists. When any error exists, a
 * reminder listing the failed ids is sent from and to the calling user through _remindermanager.
 * Both actions return the counts in the response message.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Managers;
using Unibase.Platform.Reminders.Requests;
using Welvivia.Enums;

namespace Welvivia.Managers
{
    partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        /// <summary>
        /// Handles machines whose due date passed at least two days ago and whose wallet cannot
        /// cover the due amount: each one gets MachineActionAsync with 6 and false, then has its
        /// stage set to MachineStatus.OnHold.
        /// </summary>
        [ActionMethod(ApiName = "Machines over DueDate", AppName = "hireserver", Description = "Machines over DueDate Notification Service ", UniqueName = "bizgaze_welvivia_servers_machinesoverduedate", MethodName = "machinesoverduedate", ModuleName = "machines", PackageName = "welvivia")]
        public async Task<ActionResponse> MachinesOverDueDateAsync(ActionRequest request)
        {
            var Request = SelectRequest.FromRequest(request);

            // The due date is compared against the current UTC time. The first clause already
            // implies the second, so a machine due three days ago passes, while one due one day
            // ago is left for a later run.
            var exp = Exp.LeC("duedate + INTERVAL '+2 DAY'", "timezone('utc', now())") & Exp.LeC("duedate", "timezone('utc', now())");
            // The comparison is strict: a wallet of 50 against a due amount of 80 qualifies
            // (updatedamount -30), but a wallet exactly equal to the due amount does not.
            exp &= Exp.LtColumns("w.walletvalue", "fm.dueamount");
            var onholded = new long[] { 10, 12 };
            // Rows whose stage status has refstatusid 10 or 12 are excluded from this run.
            exp &= !Exp.In("st.refstatusid", onholded);

            // The inner joins drop machines that lack a user, wallet, stage or stage status row.
            // The wallet is matched by contactid to the machine's userid, and each matching wallet
            // row produces its own result row.
            var sql = new Select("bizgazewelvivia_machines fm")
                .Columns(new string[] { "us.stagename", "(w.walletvalue-fm.dueamount) as updatedamount", "(duedate::date-current_date) as duedays",
                    "fm.walletid", "w.contactid", "fm.userid", "fm.machineid", "w.walletvalue", "fm.dueamount", "fm.duedate", "fm.machinename", "fm.noofblocks" })
                .InnerJoin("unibasecmn_users u", Exp.EqColumns("fm.userid", "u.userid"))
                .InnerJoin("bizgazetransact_wallets w", Exp.EqColumns("w.contactid", "u.userid"))
                .InnerJoin("unibase_stages us ", Exp.EqColumns("us.stageid", "fm.stageid"))
                .InnerJoin(" unibase_stagestatus st", Exp.EqColumns("st.stagestatusid", "us.stagestatusid "))
                .Where(exp);

            var dataResponse = await GetDataTableAsync(Request, sql, sql.GetParameters(SqlDialect.Default()));
            var MachineActionerrorcount = 0;
            var MachineActionsuccesscount = 0;
            var MachineStageerrorcount = 0;
            var MachineStagesuccesscount = 0;
            // With no rows, no machine is touched and no reminder is sent; the error response
            // below is returned instead.
            if (dataResponse.Rows.Count > 0)
            {
                // Machines are processed in sequence because each helper result is awaited
                // synchronously inside the projection. The action call finishes before the stage
                // update starts, and the next machine waits for both. The final ToList forces
                // every call to run here.
                var results = dataResponse.AsEnumerable().Select(row => Convert.ToInt64(row["machineid"])).ToList().Select(MachineId => new {
                    machineId= MachineId,
                    ActionResult =  MachineActionAsync(request,  MachineId, 6, false).GetAwaiter().GetResult(),
                    UpdateResult = UpdateMachineStageAsync(request,  MachineId, (int)MachineStatus.OnHold).GetAwaiter().GetResult()
                 }).ToList();

                // Statuses are matched by their string names. A result whose status is neither
                // Success nor Error lands in no list, so the success and error counts need not add
                // up to the row count.
                var UpdateStagesuccessMachines = results.Where(y => y.UpdateResult.Status.ToString() == ResponseStatus.Success.ToString()).ToList();
                var UpdateStageerrorMachines = results.Where(y => y.UpdateResult.Status.ToString() == ResponseStatus.Error.ToString()).ToList();
                MachineStageerrorcount = UpdateStageerrorMachines.Count;
                MachineStagesuccesscount = UpdateStagesuccessMachines.Count;
                var ActionsuccessMachines = results.Where(y => y.ActionResult.Status.ToString() == ResponseStatus.Success.ToString()).ToList();
                var ActionerrorMachines = results.Where(y => y.ActionResult.Status.ToString() == ResponseStatus.Error.ToString()).ToList();
                MachineActionerrorcount = ActionerrorMachines.Count;
                MachineActionsuccesscount = ActionsuccessMachines.Count;

                var errorMachines = UpdateStageerrorMachines.Select(z => z.machineId).ToList();
                var errorAction = ActionerrorMachines.Select(z => z.machineId).ToList();
                var ActionErrorMachines = string.Empty;
                var stageErrorMachines = string.Empty;
                // A reminder is sent if either step failed for any machine. Both id lists are
                // serialized as JSON arrays, for example [4,9], and an empty list serializes as
                // [].
                if(MachineStageerrorcount>0 || MachineActionerrorcount > 0)
                {
                    ActionErrorMachines = JsonSerializer.Serialize(errorAction);
                    stageErrorMachines = JsonSerializer.Serialize(errorMachines);
                    var Reminder = new Reminder();
                    Reminder.ReminderStatusId = 1;
                    Reminder.ReminderTypeId = 6;

                    // Sender and recipient are both the identity on the incoming request, so the
                    // caller receives the failure report.
                    Reminder.FromUserId = request.Identity.UserId;
                    Reminder.FromUserName = request.Identity.Name;
                    Reminder.FromUnibaseId = request.Identity.UnibaseId;
                    Reminder.Message = " machine Stop action Error Machineids  : "+ ActionErrorMachines.ToString() +" ,machine OnHOld stage Error machineids : "+ stageErrorMachines.ToString()+"  machines not updated";
                    Reminder.Subject = ($"Machine Action Error Count : {MachineActionerrorcount} ,Machine Stage Change  Error Count : {MachineStageerrorcount}");
                    Reminder.ReminderDate = DateTime.UtcNow;
                    Reminder.ToUserId = request.Identity.UserId;
                    Reminder.ToUserName = request.Identity.Name;
                    await _remindermanager.SendReminderAsync(request, Reminder);

                }

                // The message embeds both pairs of counts and the JSON error id lists. The id
                // lists stay empty strings when no step failed.
                return ActionResponse.CreateSuccessResponse("200", $"Machine Action Success Count : {MachineActionsuccesscount}, Machine Action Error Count : {MachineActionerrorcount}  , MachineIds : {ActionErrorMachines} machine stop not changed , Machine Stage Change Success Count : {MachineStagesuccesscount}, Machine Stage Change  Error Count : {MachineStageerrorcount} Error machineIds  {stageErrorMachines}  stage not changed ");
            }
            // Reached only when the query returned no rows; it reports an error while still
            // passing "200" as the code.
            return ActionResponse.CreateErrorResponse("200", "Table data Not Found");
        }

        /// <summary>
        /// Moves machines into the MachineStatus.Delete stage when their stage status has
        /// refstatusid 12, at least seven days have passed since onholdeddate, they are at least
        /// ten days past due, and they still owe more than the wallet holds.
        /// </summary>
        [ActionMethod(ApiName = "Machines delete stage update", AppName = "hireserver", Description = "Machines having 7 days Onholded stage ", UniqueName = "bizgaze_welvivia_servers_machinesdeletestageupdate", MethodName = "machinesdeletestageupdate", ModuleName = "machines", PackageName = "welvivia")]
        public async Task<ActionResponse> MachinesDeleteStageUpdateAsync(ActionRequest Request)
        {
            // Naming is reversed from the method above: Request is the incoming ActionRequest,
            // passed to the helpers and the reminder, while request is the SelectRequest used for
            // the query.
            var request = SelectRequest.FromRequest(Request);
            var onholded = new long[] { 10 };

            // For example, a machine due twelve days ago and put on hold eight days ago passes,
            // while one put on hold five days ago waits. The plain onholdeddate and duedate
            // clauses follow from the interval clauses.
            var exp = Exp.LeC("onholdeddate + INTERVAL '+7 DAY'", "timezone('utc', now())") & Exp.LeC("duedate + INTERVAL '+10 DAY'", "timezone('utc', now())")& Exp.LeC("onholdeddate", "timezone('utc', now())") & Exp.LeC("duedate", "timezone('utc', now())") & Exp.LtColumns("w.walletvalue", "fm.dueamount") & Exp.Eq("st.refstatusid", 12);
            exp &= !Exp.In("st.refstatusid", onholded);

            // Unlike the method above, duedays here subtracts a UTC timestamp from duedate, which
            // gives an interval rather than a whole number of days.
            var sql = new Select("bizgazewelvivia_machines fm")
                .Columns(new string[] { "us.stagename", "(w.walletvalue-fm.dueamount) as updatedamount", "(duedate-timezone('utc',now())) as duedays",
                    "fm.walletid", "w.contactid", "fm.userid", "fm.machineid", "w.walletvalue", "fm.dueamount", "fm.duedate", "fm.machinename", "fm.noofblocks" })
                .InnerJoin("unibasecmn_users u", Exp.EqColumns("fm.userid", "u.userid"))
                .InnerJoin("bizgazetransact_wallets w", Exp.EqColumns("w.contactid", "u.userid"))
                .InnerJoin("unibase_stages us ", Exp.EqColumns("us.stageid", "fm.stageid"))
                .InnerJoin(" unibase_stagestatus st", Exp.EqColumns("st.stagestatusid", "us.stagestatusid "))
                .Where(exp);

            var dataResponse = await GetDataTableAsync(request, sql, sql.GetParameters(SqlDialect.Default()));
            var UpdateStageerrorcount = 0;
            var UpdateStagesuccesscount = 0;   
            if (dataResponse.Rows.Count > 0)
            {
                // Only the stage update is applied here, once per machine id and in order, with
                // each call blocking until it finishes.
                var results = dataResponse.AsEnumerable().Select(row => Convert.ToInt64(row["machineid"])).ToList().Select(MachineId => new {
                    Machineid = MachineId,
                    result = UpdateMachineStageAsync(Request, MachineId, (int)MachineStatus.Delete).GetAwaiter().GetResult()
                }).ToList();

                // As above, results with a status other than Success or Error fall into neither
                // list.
                var UpdateStagesuccessMachines = results.Where(y => y.result.Status.ToString() == ResponseStatus.Success.ToString()).ToList();
                var UpdateStageerrorMachines = results.Where(y => y.result.Status.ToString() == ResponseStatus.Error.ToString()).ToList();
                UpdateStagesuccesscount = UpdateStagesuccessMachines.Count;
                UpdateStageerrorcount = UpdateStageerrorMachines.Count;
                var errorMachines = UpdateStageerrorMachines.Select(z => z.Machineid).ToList();
                var errorMachinesasstring = string.Empty;
                if (UpdateStageerrorcount > 0)
                {
                    errorMachinesasstring = JsonSerializer.Serialize(errorMachines);
                    var Reminder = new Reminder();
                    Reminder.ReminderStatusId = 1;
                    Reminder.ReminderTypeId = 6;

                    Reminder.FromUserId = Request.Identity.UserId;
                    Reminder.FromUserName = Request.Identity.Name;
                    Reminder.FromUnibaseId = Request.Identity.UnibaseId;
                    // The message begins with the JSON array of failed ids, for example [4,9].
                    Reminder.Message = errorMachinesasstring.ToString() +"  machinestage not updated";
                    Reminder.Subject = ($"Machine Delete Stage Update  Error Count : {UpdateStageerrorcount}");
                    Reminder.ReminderDate = DateTime.UtcNow;
                    Reminder.ToUserId = Request.Identity.UserId;
                    Reminder.ToUserName = Request.Identity.Name;
                    await _remindermanager.SendReminderAsync(Request, Reminder);

                }

                // errorMachinesasstring remains an empty string when every update succeeded.
                return ActionResponse.CreateSuccessResponse("200", $"Machine Delete Stage Update Success Count : {UpdateStagesuccesscount}, Machine Delete Stage Update  Error Count : {UpdateStageerrorcount} , Machineids {errorMachinesasstring}");
            }
            // Returned only when the query matched no machines.
            return ActionResponse.CreateErrorResponse("200", "Table data Not Found");
        }
    }
}
