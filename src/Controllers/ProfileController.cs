/*
 * Exposes create, read, update and delete endpoints for profile rows stored through RdrContext.
 * Each controller instance owns one context, created with the instance and disposed in Dispose, so
 * all actions in a request share its change tracking. Creating a profile is refused when
 * server_type is zero or the name is already in use. Deleting one is refused while any job still
 * refers to it by profile_id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Microsoft.EntityFrameworkCore;
using rdrd.DAL;
using zenmerio.rdr.domain.models;

namespace rdrd.Controllers
{

    public class ProfileController : ApiController, IDisposable
    {
        private readonly RdrContext _context = new RdrContext();

        [HttpGet]
        [Route("api/profile/{id}")]
        public profile Get(int id)
        {
            // Looks up by primary id; a missing row becomes a 404 response rather than a null
            // body.
            var profile = _context.profiles.FirstOrDefault(x => x.id == id);
            if (profile == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }
            return profile;
        }

        [HttpGet]
        [Route("api/profile")]
        public IEnumerable<profile> GetAll()
        {
            // Returns the whole DbSet with no filter, so every profile row is listed.
            return _context.profiles;
        }

        // Update info needs to send the updated object with Id and all
        [HttpPut]
        [Route("api/profile")]
        public HttpResponseMessage Update(profile serviceProfile)
        {
            if (!ModelState.IsValid)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, ModelState);
            }

            // This read only confirms that the id exists; AsNoTracking keeps the loaded copy out
            // of the tracker, and the entity actually saved is the incoming serviceProfile.
            var profileToUpdate = _context.profiles.AsNoTracking().FirstOrDefault(x =>x.id.Equals(serviceProfile.id));
            if (profileToUpdate == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }
            // run validity checks
            serviceProfile.IsValid();

            // attach to context and update
            _context.Entry(profileToUpdate).Context.Update(serviceProfile);

            // save
            _context.SaveChanges();

            return Request.CreateResponse(HttpStatusCode.OK, "profile updated");
        }

        // Save new service profile
        [HttpPost]
        [Route("api/profile")]
        public HttpResponseMessage PostMember(profile serviceProfile)
        {
            if (!ModelState.IsValid)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, ModelState);
            }

            // A server_type of 0 counts as not given and is rejected before any database work.
            if (serviceProfile.server_type == 0)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, "server_type is required, it must be vmware or hyperv");
            }

            // check for duplicate names
            var profile = _context.profiles.FirstOrDefault(f => f.name == serviceProfile.name);

            if (profile != null)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, $"Name must be unique, '{serviceProfile.name}' already exists.");
            }

            serviceProfile.IsValid();
            _context.profiles.Add(serviceProfile);
            // SaveChanges fills generated keys such as id on serviceProfile, which is then
            // returned in the 201 body.
            _context.SaveChanges();

            return Request.CreateResponse(HttpStatusCode.Created, serviceProfile);
        }

        //Should only delete unused profiles
        [HttpDelete]
        [Route("api/profile/{profileId}")]
        public HttpResponseMessage Delete(int profileId)
        {
            var profileToDelete = _context.profiles.FirstOrDefault(x => x.id.Equals(profileId));
            if (profileToDelete == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            // check if any jobs are using profile
            var jobsUsingprofile = _context.jobs.Include(x=>x.profile).FirstOrDefault(x => x.profile_id == profileId);

            if (jobsUsingprofile != null)
            {
                return Request.CreateResponse(HttpStatusCode.InternalServerError, "Profile is in use by existing jobs");
            }

            _context.profiles.Remove(profileToDelete);
            _context.SaveChanges();

            return Request.CreateResponse(HttpStatusCode.OK, "profile deleted");
        }

        /// <summary>
        /// The context is released only when called through Dispose(), not from a finalizer, and
        /// then ApiController releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _context.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
