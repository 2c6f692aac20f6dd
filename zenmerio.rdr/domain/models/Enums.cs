namespace zenmerio.rdr.domain.models
{
    /// <summary>
    /// Outcome of a job run, a job step or a compliance check; stored in job_session.result.
    /// </summary>
    public enum JobResult : short
    {
        Success,
        Warning,
        Error,
        Incomplete,
        Disabled,
        Running,
        Recovered,
        RanWithErrors,
        Failed
    }

    public enum JobStatus : int
    {
        Idle,
        Running,
        FailedOver
    }

    public enum JobOperationType : short
    {
        Backup,
        Test,
        Failover,
        FailoverTestNetwork,
        Commit,
        Discard,
        Scheduled
    }

    public enum VirtualMachineType : short
    {
        VMWARE,
        HYPERV,
        HYPERVLINUX,
        VMWAREAD
    }

    public enum IntervalUnit : short
    {
        Minutes,
        Hours
    }

    /// <summary>
    /// 0 is left unset on purpose: a profile posted without server_type is rejected.
    /// </summary>
    public enum ServerType : int
    {
        vmware = 1,
        hyperv = 2
    }
}
