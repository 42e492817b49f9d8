/*
 * Declares the operations a PTL connection offers and the two callback types it raises. Connector
 * implements it: its command methods return null on success and an Errors otherwise, and its
 * events carry the jobs and the faulty labels decoded from gateway JIT frames.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using common_agent;

namespace PTLConnector
{
    public interface IConnector
    {
        Task<Errors> Connect();

        Errors Disconnect();

        Errors InitLabel(List<PtlLabel> labels);

        List<PtlGateway> GetAllGateway();

        Errors SetMaterial(string labelName, List<Job> jobs);

        Errors LedControl(string labelName, int lightOrder, int status);

        Errors AlarmControl(string labelName, int status);

        Errors ShowControl(string labelName, List<Job> jobs);

        PtlGateway GetCurGateway();

        event JobCompleted JobCompletedEvent;

        event LabelError LabelErrorEvent;
    }

    public delegate void JobCompleted(List<Job> jobs);

    public delegate void LabelError(List<PtlLabel> labels);
}
