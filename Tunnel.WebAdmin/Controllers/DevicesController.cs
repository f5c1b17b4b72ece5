/*
 * Serves a JSON HTTP API for listing devices, starting and stopping them, changing their tunnel
 * services, and reading or setting the Serilog minimum log level. Each device-scoped action first
 * checks the id against deviceManager.Devices and returns 404 if no device matches. It then hands
 * the work to IDeviceManager and turns a false or null result into a 400 with a short message.
 * Start and stop return the device's runtime info read after the call, while tunnel edits return
 * 204 with no body. The log level endpoints act on a static switch held by Startup, so a change is
 * seen by anything else that reads that switch.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog.Events;
using Tunnel.Core;

namespace Tunnel.WebAdmin.Controllers
{
    [Route("api/[controller]")]
    [Produces("application/json")]
    [ApiController]
    public class DevicesController : ControllerBase
    {
        #region Constructor

        public DevicesController(IDeviceManager deviceManager)
        {
            this.deviceManager = deviceManager;
        }

        #endregion

        /// <summary>
        /// Supplied by dependency injection through the constructor and used by every device
        /// endpoint.
        /// </summary>
        private readonly IDeviceManager deviceManager;

        // GET: api/Devices
        [HttpGet]
        public ActionResult<IEnumerable<RuntimeInfo>> Get()
        {
            return Ok(deviceManager.RuntimeInfos);
        }

        // GET: api/Devices/5
        [HttpGet("{id}")]
        public ActionResult<RuntimeInfo> Get(ulong id)
        {
            // Existence is checked against Devices, but the body below comes from RuntimeInfos
            // matched on DeviceInfo.Identifier.
            if (!DeviceIdExists(id))
            {
                return NotFound();
            }

            return deviceManager.RuntimeInfos.FirstOrDefault(x => x.DeviceInfo.Identifier == id);
        }

        // POST: api/Devices/5/start
        [HttpPost("{id}/start", Name = "start")]
        public ActionResult<RuntimeInfo> Start(ulong id)
        {
            if (!DeviceIdExists(id))
            {
                return NotFound();
            }

            if (deviceManager.Start(id) == false)
            {
                return BadRequest("Start failed");
            }

            // Read again after Start so the response shows the state that Start left behind.
            return deviceManager.RuntimeInfos.FirstOrDefault(x => x.DeviceInfo.Identifier == id);
        }

        // POST: api/Devices/5/stop
        [HttpPost("{id}/stop", Name = "stop")]
        public ActionResult<RuntimeInfo> Stop(ulong id)
        {
            if (!DeviceIdExists(id))
            {
                return NotFound();
            }

            if (deviceManager.Stop(id) == false)
            {
                return BadRequest("Stop failed");
            }

            return deviceManager.RuntimeInfos.FirstOrDefault(x => x.DeviceInfo.Identifier == id);
        }

        // PUT: api/Devices/5/tunnel
        [HttpPut("{id}/tunnel")]
        public IActionResult Add(ulong id, TunnelInfo tunnelInfo)
        {
            if (!DeviceIdExists(id))
            {
                return NotFound();
            }

            // Add reports success as a bool; true gives 204 with no body.
            if (deviceManager.Add(id, tunnelInfo))
            {
                return NoContent();
            }

            return BadRequest("Update tunnel services failed");
        }

        // POST: api/Devices/5/tunnel/default
        [HttpPost("{id}/tunnel/default")]
        public ActionResult<RuntimeInfo> Default(ulong id)
        {
            if (!DeviceIdExists(id))
            {
                return NotFound();
            }

            // SetDefault returns the updated runtime info itself, or null when it fails, which is
            // mapped to 400.
            var result = deviceManager.SetDefault(id);
            if (result == null)
            {
                return BadRequest("Update tunnel services failed");
            }

            return result;
        }

        // POST: api/Devices/5/tunnel/reset
        [HttpPost("{id}/tunnel/reset")]
        public IActionResult Reset(ulong id)
        {
            if (!DeviceIdExists(id))
            {
                return NotFound();
            }

            if (deviceManager.Reset(id))
            {
                return NoContent();
            }

            return BadRequest("Reset tunnel failed");
        }

        // DELETE: api/Devices/5/tunnel/1234
        [HttpDelete("{id}/tunnel/{tunnelId}")]
        public IActionResult Delete(ulong id, uint tunnelId)
        {
            if (!DeviceIdExists(id))
            {
                return NotFound();
            }

            if (deviceManager.Delete(id, tunnelId))
            {
                return NoContent();
            }

            return BadRequest("Delete tunnel service failed");
        }

        // GET: api/Devices/loglevel
        [HttpGet("loglevel")]
        public ActionResult<LogEventLevel> GetLoglevel()
        {
            return Startup.LoggingLevelSwitch.MinimumLevel;
        }

        // POST: api/Devices/loglevel/5
        [HttpPost("loglevel/{logLevel}")]
        public ActionResult<LogEventLevel> SetLoglevel(LogEventLevel logLevel)
        {
            Startup.LoggingLevelSwitch.MinimumLevel = logLevel;
            // Read back from the switch so the caller sees the level now in effect.
            return Startup.LoggingLevelSwitch.MinimumLevel;
        }

        #region Helper Methods

        /// <summary>
        /// Scans Devices linearly on each request.
        /// </summary>
        private bool DeviceIdExists(ulong deviceId)
        {
            return deviceManager.Devices.Any(x => x.Identifier == deviceId);
        }

        #endregion
    }
}
