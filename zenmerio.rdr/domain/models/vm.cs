/*
 * Classes annotated for object-relational mapping describe a virtual machine and the rows that
 * depend on it. A vm belongs to a job through job_id. vm_ip and vm_test rows point back to their
 * vm through vm_id, and vm_test_param rows point to their vm_test through vm_test_id. In each link
 * the integer key and the navigation property describe the same relationship, so the two should
 * name the same parent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace zenmerio.rdr.domain.models
{
    public class vm
    {
        public int id { get; set; }
        public int boot_order { get; set; }
        public string datastore_name { get; set; }
        public string datastore_ref { get; set; }
        public int delay { get; set; }
        public string failover_id { get; set; }
        public int guest_credential_id { get; set; }
        public string guest_os { get; set; }
        public int instance_id { get; set; }
        public bool is_failover { get; set; }
        public bool is_poweron { get; set; }
        public int job_id { get; set; }
        /// <summary>Time of the last recovery point.</summary>
        public DateTime? last_rp { get; set; }
        /// <summary>Last recovery time, in seconds.</summary>
        public long? last_rt { get; set; }
        /// <summary>
        /// A short caps max_recovery_point at 32767.
        /// </summary>
        public short max_recovery_point { get; set; }
        public int memory_mb { get; set; }
        /// <summary>
        /// name is the only property on vm marked Required, so validation rejects a null name while
        /// the other strings may stay null.
        /// </summary>
        [Required]
        public string name { get; set; }
        public int num_cpu { get; set; }
        public string recovery_network_name { get; set; }
        public string recovery_network_ref { get; set; }
        public string recovery_network_vlan { get; set; }
        public string resource_pool_name { get; set; }
        public string resource_pool_ref { get; set; }
        public string vm_ref { get; set; }
        public VirtualMachineType vm_type { get; set; }

        /// <summary>
        /// Because job_id is a non-nullable int, this link to job cannot be left empty.
        /// </summary>
        [ForeignKey("job_id")]
        public job job { get; set; }
        public List<vm_ip> vm_ips { get; set; }
        public List<vm_test> vm_tests { get; set; }

        /// <summary>
        /// NotMapped keeps vm_state out of storage, so its value is not saved and does not survive
        /// reloading the entity.
        /// </summary>
        [NotMapped]
        public string vm_state { get; set; }
    }

    /// <summary>
    /// vm_ueb declares no members and inherits every property and annotation of vm.
    /// </summary>
    public class vm_ueb : vm
    {
    }

    public class vm_ip
    {
        public int id { get; set; }
        public string dns1 { get; set; }
        public string dns2 { get; set; }
        public string gateway { get; set; }
        public string ip_addr { get; set; }
        public string mask { get; set; }
        public string name { get; set; }
        public int vm_id { get; set; }

        [ForeignKey("vm_id")]
        public vm vm { get; set; }
    }

    public class vm_test
    {
        public int id { get; set; }
        public Guid app_test_id { get; set; }
        public string command { get; set; }
        public string name { get; set; }
        public int priority { get; set; }
        public int timeout_m { get; set; }
        public int vm_id { get; set; }

        [ForeignKey("vm_id")]
        public vm vm { get; set; }
        public List<vm_test_param> vm_test_params { get; set; }
    }

    public class vm_test_param
    {
        public int id { get; set; }
        public string name { get; set; }
        public string value { get; set; }
        public int vm_test_id { get; set; }

        [ForeignKey("vm_test_id")]
        public vm_test vm_test { get; set; }
    }
}
