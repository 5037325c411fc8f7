// Stand-in for the game's world API: vessels, parts and resources, flight globals, the flight camera,
// launch sites and space-centre facilities, and the scene content that the game loop enters (Universe).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static CelestialBody currentMainBody;
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static List<Vessel> VesselsLoaded = new List<Vessel>();
    /// <summary>
    /// Here the home body is just the first body in the list, which is Kerbin because Boot adds it
    /// before the sun. The game instead picks the body marked as the home world.
    /// </summary>
    public static CelestialBody GetHomeBody() => Bodies.FirstOrDefault();
}

public class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
    internal double density;
}

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public float mass;
    public List<PartResource> Resources = new List<PartResource>();
}

public class VesselRanges
{
    public class Situation { public float pack = 25000; }
    public Situation flying = new Situation();
}

public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED, SPLASHED, PRELAUNCH, FLYING }
    public string vesselName;
    public Guid id;
    public CelestialBody mainBody;
    public Part rootPart;
    public List<Part> parts = new List<Part>();
    public Situations situation = Situations.PRELAUNCH;
    public bool Landed = true, Splashed, loaded = true, packed;
    public double srfSpeed, verticalSpeed;
    public VesselRanges vesselRanges = new VesselRanges();
    public bool LandedOrSplashed => Landed || Splashed;
    public bool isActiveVessel => FlightGlobals.ActiveVessel == this;
    public double latitude => mainBody.GetLatitude(GetWorldPos3D());
    public double longitude => mainBody.GetLongitude(GetWorldPos3D());
    public double radarAltitude { get { var r = mainBody.GetRelSurfacePosition(GetWorldPos3D()); return r.magnitude - Math.Max(mainBody.Radius, mainBody.pqsController.GetSurfaceHeight(r)); } }
    public Vector3d GetWorldPos3D() => transform.position;
    public string GetDisplayName() => vesselName;
    public float GetTotalMass() => parts.Sum(p => p.mass + (float)p.Resources.Sum(r => r.amount * r.density));

    IEnumerable<PartResource> Stock(int id) =>
        parts.SelectMany(p => p.Resources).Where(r => PartResourceLibrary.Instance.GetDefinition(r.resourceName).id == id);
    // Draws (amount > 0) or stores (amount < 0) across every part; returns what moved, signed like amount.
    public double RequestResource(Part part, int id, double amount, bool usePriority, bool simulate = false)
    {
        double left = Math.Abs(amount);
        foreach (var r in Stock(id))
        {
            double step = Math.Min(left, amount > 0 ? r.amount : r.maxAmount - r.amount);
            if (!simulate) r.amount += amount > 0 ? -step : step;
            left -= step;
        }
        return Math.Sign(amount) * (Math.Abs(amount) - left);
    }
    public void GetConnectedResourceTotals(int id, out double amount, out double maxAmount, bool pulling = true)
    {
        amount = 0; maxAmount = 0;
        foreach (var r in Stock(id)) { amount += r.amount; maxAmount += r.maxAmount; }
    }
}

// Follows its target vessel from behind and above while enabled.
public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
    public Camera[] cameras;
    Transform target;
    public void SetTargetVessel(Vessel vessel) { target = vessel.transform; LateUpdate(); }
    void LateUpdate()
    {
        if (target == null || mainCamera == null) return;
        var body = FlightGlobals.currentMainBody;
        Vector3 up = body.GetRelSurfacePosition(target.position).normalized, north = Universe.North(up);
        Vector3 at = target.position + up * 12 - north * 30;
        mainCamera.transform.SetPositionAndRotation(at, Quaternion.LookRotation(target.position - at, up));
    }
}

public class LaunchSite
{
    public class SpawnPoint
    {
        public string name;
        public double latitude, longitude, altitude;
        public bool latlonaltSet;
        internal Transform spawnPointTransform;
        public Transform GetSpawnPointTransform() => spawnPointTransform;
        public void GetSpawnPointLatLonAlt(ref double lat, ref double lon, ref double alt) { lat = latitude; lon = longitude; alt = altitude; }
    }
    public string name;
    public CelestialBody Body;
    public SpawnPoint[] spawnPoints;
    public string GetName() => name;
}

public class PSystemSetup : MonoBehaviour
{
    public class SpaceCenterFacility
    {
        public string facilityName, facilityDisplayName;
        public Transform facilityTransform;
    }
    public static PSystemSetup Instance;
    public LaunchSite[] StockLaunchSites = new LaunchSite[0];
    public List<SpaceCenterFacility> SpaceCenterFacilityLaunchSites = new List<SpaceCenterFacility>();
}

// Builds Kerbin once and each scene's content. The body does not rotate; as a floating origin it is moved
// on each scene entry so that the scene's focus (the launch pad in flight, KSC in the space centre) sits
// at the world origin. Places are given in metres east and north of the launch pad.
public static class Universe
{
    static CelestialBody kerbin, sun;

    public static void Boot()
    {
        if (kerbin != null) return;
        var root = new GameObject("Kerbin");
        UnityEngine.Object.DontDestroyOnLoad(root);
        kerbin = root.AddComponent<CelestialBody>();
        kerbin.bodyName = "Kerbin"; kerbin.Radius = KerbinTerrain.Radius;
        var sphere = new GameObject("Kerbin");
        sphere.transform.SetParent(root.transform, false);
        var pqs = kerbin.pqsController = sphere.AddComponent<PQS>();
        pqs.radius = kerbin.Radius; pqs.isAlive = true;
        pqs.LocalSpacePQStorage = new GameObject("LocalSpace");
        pqs.LocalSpacePQStorage.transform.SetParent(sphere.transform, false);
        var scaled = new GameObject("scaledSpace");
        UnityEngine.Object.DontDestroyOnLoad(scaled);
        ScaledSpace.Instance = scaled.AddComponent<ScaledSpace>();
        kerbin.scaledBody = new GameObject("Kerbin") { layer = 10 };
        kerbin.scaledBody.transform.SetParent(scaled.transform, false);
        FlightGlobals.Bodies.Add(kerbin);
        var sunObject = new GameObject("Sun");
        UnityEngine.Object.DontDestroyOnLoad(sunObject);
        sun = sunObject.AddComponent<CelestialBody>();
        sun.bodyName = "Sun"; sun.Radius = 261600000;
        FlightGlobals.Bodies.Add(sun);
        FlightGlobals.currentMainBody = kerbin;
        var setup = new GameObject("PSystemSetup");
        UnityEngine.Object.DontDestroyOnLoad(setup);
        PSystemSetup.Instance = setup.AddComponent<PSystemSetup>();
        // Runway spawn points face east, down their runways.
        PSystemSetup.Instance.StockLaunchSites = new[] {
            Site("LaunchPad", 0, 0), Site("Runway", -2100, 480, 90), Site("Desert_Airfield", -12500, -3500, 90), Site("Island_Airfield", 7900, -900, 90) };
        PSystemSetup.Instance.SpaceCenterFacilityLaunchSites.Add(Facility("VehicleAssemblyBuilding", "Vehicle Assembly Building", -450, 230));
        PSystemSetup.Instance.SpaceCenterFacilityLaunchSites.Add(Facility("SpaceplaneHangar", "Spaceplane Hangar", -1950, 700));
        Focus(Place(0, 0, out _, out _));
    }

    // Body-relative surface point of a place; lat/lon of it.
    static Vector3d Place(double east, double north, out double lat, out double lon)
    {
        KerbinTerrain.ToLatLon(east, north, out lat, out lon);
        var n = kerbin.GetRelSurfaceNVector(lat, lon);
        return n * kerbin.pqsController.GetSurfaceHeight(n);
    }
    internal static Vector3 North(Vector3d up) => (Vector3d.up - up * up.y).normalized;
    static Transform Marker(string name, Vector3d local, double heading = 0)
    {
        var marker = new GameObject(name).transform;
        marker.SetParent(kerbin.transform, false);
        Vector3 up = local.normalized;
        marker.localPosition = local; marker.localRotation = Quaternion.AngleAxis((float)heading, up) * Quaternion.LookRotation(North(up), up);
        return marker;
    }
    static LaunchSite Site(string name, double east, double north, double heading = 0)
    {
        var local = Place(east, north, out double lat, out double lon);
        var spawn = new LaunchSite.SpawnPoint { name = name, latitude = lat, longitude = lon, altitude = local.magnitude - kerbin.Radius, latlonaltSet = true, spawnPointTransform = Marker(name + "_spawn", local, heading) };
        return new LaunchSite { name = name, Body = kerbin, spawnPoints = new[] { spawn } };
    }
    static PSystemSetup.SpaceCenterFacility Facility(string name, string display, double east, double north) =>
        new PSystemSetup.SpaceCenterFacility { facilityName = name, facilityDisplayName = display, facilityTransform = Marker(name, Place(east, north, out _, out _)) };

    // Moves the body so that the body-relative point lands on the world origin.
    static void Focus(Vector3d local)
    {
        kerbin.transform.position = -local;
        // The sun stands high over the launch pad: its region has day.
        sun.transform.position = kerbin.transform.position + (Vector3)(local.normalized * 1.36e10);
        kerbin.scaledBody.transform.position = ScaledSpace.LocalToScaledSpace(kerbin.position);
    }

    public static void EnterScene(GameScenes scene)
    {
        FlightGlobals.ActiveVessel = null; FlightGlobals.VesselsLoaded.Clear(); FlightCamera.fetch = null;
        var pqs = kerbin.pqsController;
        pqs.ResetSphere(); pqs.target = null; pqs.isActive = false;
        if (scene == GameScenes.FLIGHT)
        {
            var pad = PSystemSetup.Instance.StockLaunchSites[0].spawnPoints[0].GetSpawnPointTransform();
            Focus(pad.localPosition);
            var vessel = Rover(pad);
            FlightGlobals.ActiveVessel = vessel; FlightGlobals.VesselsLoaded.Add(vessel);
            var rig = new GameObject("FlightCamera");
            var flight = FlightCamera.fetch = rig.AddComponent<FlightCamera>();
            var eye = new GameObject("Main Camera");
            eye.transform.SetParent(rig.transform, false);
            flight.mainCamera = eye.AddComponent<Camera>(); flight.cameras = new[] { flight.mainCamera };
            flight.SetTargetVessel(vessel);
            pqs.SetTarget(vessel.transform);
        }
        else if (scene == GameScenes.SPACECENTER)
        {
            var ksc = Place(-600, 200, out _, out _);
            Focus(ksc);
            Vector3 up = ksc.normalized, north = North(up), at = up * 250 - north * 700;
            var eye = new GameObject("Main Camera");
            eye.AddComponent<Camera>();
            eye.transform.SetPositionAndRotation(at, Quaternion.LookRotation(-at, up));
            pqs.SetTarget(eye.transform);
        }
        else return;
        pqs.isActive = true;
        pqs.ForceStart();
    }

    static Vessel Rover(Transform pad)
    {
        var go = new GameObject("Highway Rover");
        go.transform.SetPositionAndRotation(pad.position, pad.rotation);
        var vessel = go.AddComponent<Vessel>();
        vessel.vesselName = "Highway Rover"; vessel.id = new Guid("6b68726f-7665-7200-0000-000000000001"); vessel.mainBody = kerbin;
        vessel.rootPart = AddPart(vessel, "roverBody", 1.2f, ("ElectricCharge", 60, 200, 0));
        var hull = vessel.rootPart.gameObject.AddComponent<BoxCollider>(); hull.center = new Vector3(0, .75f, 0); hull.size = new Vector3(2.4f, 1.5f, 4f);
        AddPart(vessel, "fuelTank", .25f, ("LiquidFuel", 45, 180, .005), ("Oxidizer", 55, 220, .005));
        return vessel;
    }
    static Part AddPart(Vessel vessel, string name, float mass, params (string name, double amount, double max, double density)[] resources)
    {
        var go = new GameObject(name);
        go.transform.SetParent(vessel.transform, false);
        var part = go.AddComponent<Part>();
        part.vessel = vessel; part.mass = mass;
        foreach (var r in resources) part.Resources.Add(new PartResource { resourceName = r.name, amount = r.amount, maxAmount = r.max, density = r.density });
        vessel.parts.Add(part);
        return part;
    }

    // Moves the active vessel by metres along its local east, up and north and keeps its height above
    // the ground; the ground is the terrain, the sea surface or another object's collider (a road deck) found by a ray
    // down from 2 m above the vessel's new place.
    public static void MoveVessel(double east, double up, double north)
    {
        var vessel = FlightGlobals.ActiveVessel;
        if (vessel == null) { Debug.LogWarning("No active vessel to move."); return; }
        var pqs = kerbin.pqsController;
        double Terrain(Vector3d d) => Math.Max(kerbin.Radius, pqs.GetSurfaceHeight(d));
        double Ground(Vector3d d, double from)
        {
            double g = Terrain(d);
            foreach (var hit in Physics.RaycastAll(new Ray(kerbin.position + d * from, -(Vector3)d), (float)(from - g + 1), -1, QueryTriggerInteraction.Ignore))
                if (hit.collider != null && hit.collider.GetComponentInParent<Vessel>() != vessel) g = Math.Max(g, from - hit.distance);
            return g;
        }
        var rel = kerbin.GetRelSurfacePosition(vessel.GetWorldPos3D());
        Vector3d u = rel.normalized, n = (Vector3)North(u), e = Vector3d.Cross(u, n);
        double before = Ground(u, rel.magnitude + .5), clearance = Math.Max(0, rel.magnitude - before + up);
        Vector3d u2 = (rel + e * east + n * north).normalized;
        double ground = Ground(u2, Math.Max(Terrain(u2), before) + clearance + 2), r = ground + clearance;
        vessel.transform.SetPositionAndRotation(kerbin.position + u2 * r, Quaternion.LookRotation(North(u2), (Vector3)u2));
        bool grounded = clearance < .5, sea = ground <= kerbin.Radius && pqs.GetSurfaceHeight(u2) < kerbin.Radius;
        vessel.Landed = grounded && !sea; vessel.Splashed = grounded && sea;
        vessel.situation = vessel.Landed ? Vessel.Situations.LANDED : vessel.Splashed ? Vessel.Situations.SPLASHED : Vessel.Situations.FLYING;
    }
}
