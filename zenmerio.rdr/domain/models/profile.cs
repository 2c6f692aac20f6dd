/*
 * The service profile entity: where recovered and tested VMs run, which networks and datastore
 * they use, and the RPO and RTO, in minutes, that job compliance is checked against. [Required]
 * marks the text fields that must be present. IsValid throws ArgumentException for a server_type
 * that is not a defined ServerType.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace zenmerio.rdr.domain.models
{
    /// <summary>
    /// Service profile: where a job's VMs are recovered and the RPO/RTO (minutes) they must meet.
    /// </summary>
    public class profile
    {
        public int id { get; set; }
        [Required]
        public string appliance_network { get; set; }
        [Required]
        public string datastore_name { get; set; }
        [Required]
        public string datastore_ref { get; set; }
        [Required]
        public string host_name { get; set; }
        [Required]
        public string host_ref { get; set; }
        /// <summary>
        /// When false, job compliance reports Disabled for every VM instead of comparing against
        /// rpo and rto.
        /// </summary>
        public bool is_compliance_enabled { get; set; }
        [Required]
        public string name { get; set; }
        [Required]
        public string recovery_network_name { get; set; }
        [Required]
        public string recovery_network_ref { get; set; }
        public string recovery_network_vlan { get; set; }
        public string resource_pool_name { get; set; }
        public string resource_pool_ref { get; set; }
        /// <summary>
        /// Minutes. A VM's recovery point age in minutes must not exceed this to count as Success.
        /// </summary>
        public int rpo { get; set; }
        public int rpo_frequency { get; set; }
        /// <summary>
        /// Minutes, compared with the VM's last recovery time, which the VM stores in seconds.
        /// </summary>
        public int rto { get; set; }
        public int rto_frequency { get; set; }
        [Required]
        public string server_id { get; set; }
        public ServerType server_type { get; set; }
        [Required]
        public string test_network_name { get; set; }
        [Required]
        public string test_network_ref { get; set; }
        public string test_network_vlan { get; set; }
        public int version { get; set; }

        /// <summary>
        /// Throws ArgumentException (answered 406) when server_type is not a defined ServerType.
        /// </summary>
        public bool IsValid()
        {
            // Checks the actual numeric value, so both 0 (server_type left unset) and any number
            // other than 1 or 2 fail.
            if (!Enum.IsDefined(typeof(ServerType), server_type))
            {
                throw new ArgumentException($"server_type '{server_type}' is not valid, it must be vmware or hyperv");
            }

            // Reached only for a valid type, so the method either returns true or throws; it never
            // returns false.
            return true;
        }
    }

    public class profile_ueb : profile
    {
    }
}
