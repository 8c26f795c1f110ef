/*
 * Keeps the map's annotations in step with app state through the IMapFunctions object that the
 * view puts on MapFunctions. It draws route lines, address and pickup pins, meeting points,
 * coverage polygons, nearby cars, a tracked car and a pulsing user-position dot. Most Add...ToMap
 * methods first remove any earlier layer and source with the same ids, then add the new ones and
 * record them in per-kind lists; RemoveExistingLayer and RemoveExistingSource look ids up only in
 * those lists. Camera moves are posted to the main thread. Commands from the view drive
 * meeting-point taps and reverse geocoding while picking an address from the map, and nearby-car
 * lists arrive through an event subscribed in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using selvino.Helpers;
using selvino.Services;
using selvino.ViewModels;
using Naxam.Controls.Forms;
using Naxam.Mapbox;
using Naxam.Mapbox.Expressions;
using Naxam.Mapbox.Layers;
using Naxam.Mapbox.Sources;
using Prism.Commands;
using Prism.Mvvm;
using Shared.Forms;
using Shared.Forms.Models;
using SharedForms.Controls;
using SharedForms.Events;
using Xamarin.Essentials;
using Xamarin.Forms;
using Position = SharedForms.Controls.Position;
using GeoPosition = GeoJSON.Net.Geometry.Position;
using Point = GeoJSON.Net.Geometry.Point;

namespace SharedForms.ViewModels
{
    /// <summary>
    /// Implements IAnimatable so it can own the Xamarin.Forms animation that pulses the user dot;
    /// BatchBegin and BatchCommit are that interface's members.
    /// </summary>
    public class MapViewModel : BindableBase, IAnimatable
    {
        /// <summary>
        /// Cars whose markers are on the map, as last drawn; a car's Name builds its ids,
        /// "mapcar-{Name}-layer" and "mapcar-{Name}-source".
        /// </summary>
        private readonly List<Car> currentCarLayers = new List<Car>();
        /// <summary>
        /// These lists mirror the layers and sources added through this class, split by kind.
        /// RemoveExistingLayer and RemoveExistingSource search only them, so anything not recorded
        /// here is never removed by id.
        /// </summary>
        private readonly List<LineLayer> lineLayers = new List<LineLayer>();
        private readonly List<GeoJsonSource> lineSources = new List<GeoJsonSource>();
        /// <summary>
        /// Serialises UpdateNearbyCars, so two calls never change currentCarLayers and the point
        /// lists at the same time.
        /// </summary>
        private readonly object mapCarsLock = new object();

        /// <summary>
        /// Style images already registered, by id; AddImageToMap consults it so each image id is
        /// added to the style once.
        /// </summary>
        private readonly List<IconImageSource> pointImages = new List<IconImageSource>();
        private readonly List<SymbolLayer> pointLayers = new List<SymbolLayer>();
        private readonly List<GeoJsonSource> pointSources = new List<GeoJsonSource>();
        private readonly List<FillLayer> polygonLayers = new List<FillLayer>();
        private readonly List<GeoJsonSource> polygonSources = new List<GeoJsonSource>();
        private Zone activeMeetingPoint;
        private AddressViewModel pickFromMapAddress;

        private bool showNearbyCars;

        private bool showUserLocation;

        private string trackingWaitingTime;

        /// <summary>
        /// TrackMyLocation starts as true.
        /// </summary>
        private bool trackMyLocation = true;

        /// <summary>
        /// The user position accuracy layer
        /// </summary>
        private CircleLayer userPositionAccuracyLayer;

        /// <summary>
        /// The user position border layer
        /// </summary>
        private CircleLayer userPositionBorderLayer;

        /// <summary>
        /// The user position layer
        /// </summary>
        private CircleLayer userPositionLayer;

        /// <summary>
        /// The user position shadow layer
        /// </summary>
        private CircleLayer userPositionShadowLayer;

        /// <summary>
        /// The user position source
        /// </summary>
        private GeoJsonSource userPositionSource;

        /// <summary>
        /// Guard for StartPositionPulseAnimation and StopPositionPulseAnimation, so the looping
        /// animation is committed at most once and aborted only while it runs.
        /// </summary>
        private bool isUserPulseAnimationRunning;
        /// <summary>
        /// Latest accuracy passed to UpdateUserLocationLayer. The pulse reads it on every frame, so
        /// a new value changes the halo radius without restarting the animation.
        /// </summary>
        private double lastKnownUserAccuracy;

        /// <summary>
        /// The map view model constructor
        /// </summary>
        /// 
        public MapViewModel(RootPageViewModel rootPageViewModel = null)
        {
            // Set here so PickFromMapAddress is an empty address rather than null until the first
            // lookup.
            pickFromMapAddress = new AddressViewModel();

            // Nearby-car lists published through the shared event aggregator go straight to
            // UpdateNearbyCars, which decides from ShowNearbyCars whether to draw or clear them.
            SharedApp.EventAggregator.GetEvent<CheckInNearbyCarsReceivedEvent>()
                .Subscribe(UpdateNearbyCars);

            // The view executes these commands with its own payloads: a MapStyle, a tapped
            // (LatLng, Point) tuple, and the new centre as a LatLng.
            DidFinishLoadingStyleCommand =
                new DelegateCommand<MapStyle>(FinishedLoadingMapStyle);
            DidTapOnMapCommand = new DelegateCommand<object>(DidTapOnMap);
            RegionDidChangeCommand = new DelegateCommand<object>(RegionDidChange);
            // May be null when the default argument is used; UserIsInsideMeetingPointArea reads it
            // once a zone contains the position, so tapping a meeting point needs a root page view
            // model.
            RootPageViewModel = rootPageViewModel;
        }

        /// <summary>
        /// The pick-from-map centre follows the camera; while an address is picked from the map,
        /// the address under the resting centre is looked up.
        /// </summary>
        private async void RegionDidChange(object center)
        {
            // The payload is cast straight to LatLng, so the command must be executed with one.
            // The centre is stored on every move, whatever section is showing.
            PickFromMapCenter = (LatLng) center;
            var currentSectionStack = SharedApp.SectionController.SectionStack;
            // Only the top of the section stack counts; with ChooseFromMap underneath another
            // section, no lookup runs.
            if (currentSectionStack.Count > 0 && (Section) currentSectionStack.Peek() == Section.ChooseFromMap)
            {
                await UpdatePickFromMapAddress();
            }
        }

        /// <summary>
        /// Shows the fetching label until the address under the centre is known. A lookup that the
        /// camera has moved on from is dropped.
        /// </summary>
        internal async Task UpdatePickFromMapAddress()
        {
            // The centre is captured before awaiting so it can be compared with PickFromMapCenter
            // afterwards. If the camera moved meanwhile, the newer call's result is the one kept.
            var center = PickFromMapCenter;
            PickFromMapAddress = new AddressViewModel();
            // A null result leaves in place the empty AddressViewModel set just above.
            var address = await SharedApp.MapboxService.ReverseGeocode(center);
            if (address != null && center == PickFromMapCenter)
            {
                PickFromMapAddress = address;
            }
        }

        private void DidTapOnMap(object inputData)
        {
            // Set on every tap before the section check, so even a tap with no section open counts
            // as interaction.
            UserInteractedWithMap = true;
            var currentSectionStack = SharedApp.SectionController.SectionStack;
            if (currentSectionStack == null || currentSectionStack.Count == 0) return;
            var currentSection = (Section) currentSectionStack.Peek();

            // Only Map and ConfirmMeetingPoint react; taps in any other section are ignored.
            switch (currentSection)
            {
                case Section.Map:
                case Section.ConfirmMeetingPoint:
                    // For these sections the payload must be a (LatLng, Point) tuple; the screen
                    // point is not used.
                    var tappedCoords = ((LatLng latLng, Xamarin.Forms.Point screenPoint)) inputData;
                    // The tap is converted to the controls' Position type. A null result means it
                    // lies outside every eligible meeting-point zone, and nothing changes.
                    var zone = UserIsInsideMeetingPointArea(
                        new Position(tappedCoords.latLng.Lat, tappedCoords.latLng.Long));
                    if (zone != null)
                    {
                        ActiveMeetingPoint = zone;
                        // The setter is private and this class never sets it back to false, so
                        // once a zone is tapped it stays true for this view model.
                        PickedMeetingPointFromMap = true;
                        // The root page view model travels as context to the confirm section.
                        SharedApp.SectionController.AddSection(new SectionEventArgs
                        {
                            Section = Section.ConfirmMeetingPoint,
                            Context = RootPageViewModel
                        });
                    }

                    break;
            }
        }

        public DelegateCommand<MapStyle> DidFinishLoadingStyleCommand { get; }

        public DelegateCommand<object> DidTapOnMapCommand { get; }

        public DelegateCommand<object> RegionDidChangeCommand { get; }

        /// <summary>
        /// Set by the view. While it is null, most map calls are skipped through ?., but
        /// AddQuavotraRouteToMap uses it without a check.
        /// </summary>
        public IMapFunctions MapFunctions { get; set; }

        /// <summary>
        /// Always STREETS; there is no setter.
        /// </summary>
        public MapStyle MapStyle => MapStyle.STREETS;

        public Zone ActiveMeetingPoint
        {
            get => activeMeetingPoint;
            set => SetProperty(ref activeMeetingPoint, value);
        }

        public bool PickedMeetingPointFromMap { get; private set; }

        public AddressViewModel PickFromMapAddress
        {
            get => pickFromMapAddress;
            set => SetProperty(ref pickFromMapAddress, value);
        }

        /// <summary>
        /// Written by RegionDidChange; UpdatePickFromMapAddress compares it before and after
        /// geocoding.
        /// </summary>
        public LatLng PickFromMapCenter { get; internal set; }

        public bool ShowNearbyCars
        {
            get => showNearbyCars;
            set => SetProperty(ref showNearbyCars, value);
        }

        public bool ShowUserLocation
        {
            get => showUserLocation;
            set => SetProperty(ref showUserLocation, value);
        }

        public string TrackingWaitingTime
        {
            get => trackingWaitingTime;
            set => SetProperty(ref trackingWaitingTime, value);
        }

        /// <summary>
        /// Fixed centre given latitude first, then longitude, as LatLng takes them.
        /// </summary>
        public LatLng DefaultMapCenter { get; } = new LatLng(59.910938, 10.758514);

        public bool TrackMyLocation
        {
            get => trackMyLocation;
            set => SetProperty(ref trackMyLocation, value);
        }

        public RootPageViewModel RootPageViewModel { get; }

        /// <summary>
        /// Set by DidTapOnMap and never cleared in this class.
        /// </summary>
        public bool UserInteractedWithMap { get; set; }

        /// <summary>
        /// Draws the origin pin under fixed ids, so a later call replaces the earlier pin. The
        /// address, its Address and its Position must all be non-null.
        /// </summary>
        public void AddFromAddressLayerToMap(AddressViewModel address)
        {
            AddPointLayerToMap("from-address-layer", "from-address-source", "from-icon", "FromDetail.png",
                new LatLng(address.Address.Position.Lat, address.Address.Position.Long));
        }

        /**
     * A grooming function that will add a "point" layer to the map.
     * The coordinates is expected to contain one, and only one, coordinate that represets the location of the point in the layer.
     */
        /// <summary> /// Adds the point layer to map.
        /// </summary>
        /// <param name="layerId">Layer identifier.</param>
        /// <param name="sourceId">Source identifier.</param>
        /// <param name="imageId">Image identifier.</param>
        /// <param name="imagefileName">Imagefile name.</param>
        /// <param name="latlng">Latlng.</param>
        /// <param name="rotationDegrees">Rotation degrees.</param>
        /// <param name="belowLayer">Below layer.</param>
        public void AddPointLayerToMap(string layerId, string sourceId, string imageId, string imagefileName,
            LatLng latlng, double rotationDegrees = 0.0, string belowLayer = null)
        {
            // Removing first means a second call with the same ids moves the point instead of
            // adding a second layer.
            RemoveExistingLayer(layerId);
            RemoveExistingSource(sourceId);
            // The image is registered once per imageId; a different file name under an id already
            // registered is ignored.
            AddImageToMap(imageId, imagefileName);
            var source = new GeoJsonSource
            {
                Id = sourceId,
                Data = new Feature(new Point(new GeoPosition(latlng.Lat, latlng.Long)))
            };

            var pointLayer = new SymbolLayer(layerId, source.Id)
            {
                IconImage = imageId,
                IconRotate = double.IsNaN(rotationDegrees) ? 0.0 : rotationDegrees,
                IconAllowOverlap = true
            };
            // With no MapFunctions yet, the source and layer are still recorded in the lists but
            // never reach the map.
            MapFunctions?.AddSource(source);
            pointSources.Add(source);
            //If set, place this layer below this other layer.
            if (belowLayer != null)
            {
                MapFunctions?.AddLayerBelow(pointLayer, belowLayer);
            }
            else
            {
                MapFunctions?.AddLayer(pointLayer);
            }

            pointLayers.Add(pointLayer);
        }

        /**
 * A grooming function that will add a "meeting point" layer to the map.
 * The coordinates is expected to contain one, and only one, coordinate that represets the location of the point in the layer.
 */
        /// <summary> /// Adds the meeting point layer to map.
        /// </summary>
        /// <param name="layerId">Layer identifier.</param>
        /// <param name="sourceId">Source identifier.</param>
        /// <param name="latlng">Latlng.</param>
        /// <param name="rotationDegrees">Rotation degrees.</param>
        /// <param name="belowLayer">Below layer.</param>
        public void AddMeetingPointLayerToMap(string layerId, string sourceId, LatLng latlng,
            double rotationDegrees = 0.0, string belowLayer = null)
        {
            RemoveExistingLayer(layerId);
            RemoveExistingSource(sourceId);
            // Both images are registered because the layer's icon switches between them by zoom.
            AddImageToMap("bus-stop-image", "noPin.png");
            AddImageToMap("circle-stop-image", "circle.png");

            var source = new GeoJsonSource
            {
                Id = sourceId,
                Data = new Feature(new Point(new GeoPosition(latlng.Lat, latlng.Long)))
            };

            var pointLayer = new SymbolLayer(layerId, source.Id)
            {
                IconImage = Expression.Step(Expression.Zoom(), "circle-stop-image",
                    Expression.CreateStop(12, "bus-stop-image")),
                IconRotate = double.IsNaN(rotationDegrees) ? 0.0 : rotationDegrees,
                IconAllowOverlap = true
            };

            MapFunctions?.AddSource(source);
            pointSources.Add(source);
            //If set, place this layer below this other layer.
            if (belowLayer != null)
            {
                MapFunctions?.AddLayerBelow(pointLayer, belowLayer);
            }
            else
            {
                MapFunctions?.AddLayer(pointLayer);
            }

            pointLayers.Add(pointLayer);
        }

        /***
     * Converts the given coordinates to a Feature that bounds a polygon.
     * Use this function to draw a polygon on the given mapview.
     * CAUTION: The function will not draw a polygon that intersects with itself.
     */
        /// <summary> /// Adds the polygon layer to map.
        /// </summary>
        /// <param name="layerId">Layer identifier.</param>
        /// <param name="sourceId">Source identifier.</param>
        /// <param name="hexColor">Hex color.</param>
        /// <param name="opacity">Opacity.</param>
        /// <param name="Coordinates">Coordinates.</param>
        public void AddPolygonLayerToMap(string layerId, string sourceId, string hexColor, double opacity,
            List<Position> Coordinates)
        {
            // Unlike the other Add methods, this one needs MapFunctions and skips rather than
            // replaces. If a layer with layerId is already on the map, nothing changes, even if
            // the coordinates differ.
            if (MapFunctions == null) return;
            if (MapFunctions.GetLayers().Where(x => x.Id == layerId).Any()) return;

            // Each Position becomes a [longitude, latitude] pair, the GeoJSON order, forming the
            // polygon's single outer ring; no holes are added.
            var geometry = new LineString(Coordinates.Select(x => new List<double>
            {
                x.Long,
                x.Lat
            }));

            var feature = new Feature(new Polygon(new List<LineString> {geometry}));
            var collection = new FeatureCollection(new List<Feature> {feature});

            var source = new GeoJsonSource
            {
                Id = sourceId,
                Data = collection
            };

            MapFunctions.AddSource(source);
            polygonSources.Add(source);

            // The hex string is parsed by Color.FromHex; opacity is passed through unchanged.
            var polygonLayer = new FillLayer(layerId, source.Id)
            {
                FillColor = Color.FromHex(hexColor),
                FillOpacity = opacity
            };

            // Always placed below the style layer named "water", so the fill sits under it and
            // under everything stacked above it.
            MapFunctions.AddLayerBelow(polygonLayer, "water");
            polygonLayers.Add(polygonLayer);
        }

        /// <summary> /// Adds the polyline layer to map.
        /// </summary>
        /// <param name="LayerId">Layer identifier.</param>
        /// <param name="sourceId">Source identifier.</param>
        /// <param name="hexColor">Hex color.</param>
        /// <param name="width">Width.</param>
        /// <param name="routeCoordinates">Route coordinates.</param>
        /// <param name="aboveLayer">Above layer.</param>
        public void AddPolylineLayerToMap(string LayerId, string sourceId, string hexColor, int width,
            List<GeoPosition> routeCoordinates, string aboveLayer = null)
        {
            // With no MapFunctions the call does nothing and records nothing, unlike
            // AddPointLayerToMap.
            if (MapFunctions == null) return;
            RemoveExistingLayer(LayerId);
            RemoveExistingSource(sourceId);

            var lineString = new LineString(routeCoordinates);
            var lineStringFeature = new Feature(lineString);
            var featureCollection = new FeatureCollection(new List<Feature> {lineStringFeature});
            var lineSource = new GeoJsonSource(sourceId, featureCollection)
            {
                Options = new GeoJsonOptions
                {
                    LineMetrics = true
                }
            };

            MapFunctions.AddSource(lineSource);

            var lineLayer = new LineLayer(LayerId, lineSource.Id)
            {
                LineCap = "round",
                LineJoin = "round",
                LineWidth = Device.RuntimePlatform == Device.Android
                    ? width
                    : Expression.Literal(width),
                LineColor = Expression.Color(Color.FromHex(hexColor))
            };

            // The line goes above aboveLayer only when that layer exists in the current style.
            // Otherwise, or with no aboveLayer, it is added on top.
            if (aboveLayer != null)
            {
                if (Array.Find(MapFunctions.GetLayers(), x => x.Id == aboveLayer) != null)
                {
                    MapFunctions.AddLayerAbove(lineLayer, aboveLayer);
                }
                else
                {
                    MapFunctions.AddLayer(lineLayer);
                }
            }
            else
            {
                MapFunctions.AddLayer(lineLayer);
            }

            // Recorded after it is on the map, so AnimateMapCameraToLineSource and the Remove
            // methods can find it by id.
            lineSources.Add(lineSource);
            lineLayers.Add(lineLayer);
        }

        public void AnimateCameraToPoint(LatLng latLng, double boxSize = 0.0028, Thickness padding = default)
        {
            // Builds a box of plus or minus boxSize degrees around the point. For example, 59.91,
            // 10.75 with the default 0.0028 gives bounds from 59.9072, 10.7472 to 59.9128,
            // 10.7528, which the camera then fits.
            AnimateMapCamera(new LatLngBounds(new LatLng(latLng.Lat - boxSize, latLng.Long - boxSize),
                new LatLng(latLng.Lat + boxSize, latLng.Long + boxSize)), padding);
        }

        /// <summary>
        /// Overload for callers that already have bounds; it adds nothing beyond AnimateMapCamera.
        /// </summary>
        public void AnimateCameraToPoint(LatLngBounds latLngBounds, Thickness padding = default)
        {
            AnimateMapCamera(latLngBounds, padding);
        }

        /// <summary> /// Animates the map camera.
        /// </summary>
        /// <param name="latLngBounds">Lat lng bounds.</param>
        /// <param name="padding">Padding.</param>
        public void AnimateMapCamera(LatLngBounds latLngBounds, Thickness padding)
        {
            // Bounds and padding are packaged on the calling thread. The camera call is posted to
            // the main thread with a duration argument of 500, so this returns before the camera
            // moves.
            var cameraBounds = new CameraBounds(latLngBounds, padding);
            Device.BeginInvokeOnMainThread(() =>
            {
                MapFunctions?.AnimateCamera(cameraBounds, 500);
            });
        }

        /// <summary> /// Animates the map camera to line source.
        /// </summary>
        /// <param name="sourceId">Source identifier.</param>
        /// <param name="padding">Padding.</param>
        public void AnimateMapCameraToLineSource(string sourceId, Thickness? padding = null)
        {
            // Only sources recorded in lineSources are searched, so the id must come from
            // AddPolylineLayerToMap or AddQuavotraRouteToMap.
            var source = lineSources.Find(x => x.Id == sourceId);
            if (source?.Data == null) return;
            // Data is cast to FeatureCollection, which is what both of those methods store.
            var features = ((FeatureCollection) source.Data).Features;
            if (features == null) return;

            // No padding means 20 on every side.
            if (padding == null) padding = new Thickness(20);

            var latlngs = new List<LatLng>();
            foreach (var feature in features)
            {
                // Only LineString geometries contribute points; other feature types are skipped.
                if (!(feature.Geometry is LineString lineString)) continue;
                {
                    foreach (var point in lineString.Coordinates)
                    {
                        // GeoJSON positions are turned back into LatLng, latitude first.
                        latlngs.Add(new LatLng(point.Latitude, point.Longitude));
                    }
                }
            }

            //Update camera bounds to route.
            var latLngBounds = LatLngBounds.FromLatLngs(latlngs);
            // padding has a value here because a null padding was replaced above.
            var cameraBounds = new CameraBounds(latLngBounds, padding.Value);
            Device.BeginInvokeOnMainThread(() => { MapFunctions?.AnimateCamera(cameraBounds, 500); });
        }

        /// <summary>
        /// Required by IAnimatable; the pulse animation needs no batching here.
        /// </summary>
        public void BatchBegin()
        {
            // Nothing to do here
        }

        public void BatchCommit()
        {
            // Nothing to do here
        }

        /// <summary> /// Clears the route annotations.
        /// </summary>
        public void ClearRouteAnnotations()
        {
            // Removes the origin and destination pins and the route line drawn by
            // UpdateMapRouteAnnotations or AddQuavotraRouteToMap; ids not present are ignored.
            RemoveExistingLayer("from-address-layer");
            RemoveExistingLayer("to-address-layer");
            RemoveExistingSource("from-address-source");
            RemoveExistingSource("to-address-source");

            RemoveExistingLayer("address-route-layer");
            RemoveExistingLayer("address-route-layer");
            RemoveExistingSource("address-route-source");
            RemoveExistingSource("address-route-source");
        }

        /// <summary> /// Removes all driver route layers and sources from map.
        /// </summary>
        public void RemoveAllDriverRouteLayersAndSourcesFromMap()
        {
            // Iterates a copy because RemoveExistingLayer removes from lineLayers during the loop.
            // Every line layer whose id starts with driverRoute is removed together with its own
            // source.
            foreach (var layer in lineLayers.ToList())
            {
                if (layer.Id.StartsWith("driverRoute"))
                {
                    RemoveExistingLayer(layer.Id);
                    RemoveExistingSource(layer.SourceId);
                }
            }
        }

        /// <summary> /// Removes all pickup dropoff layers and sources from map.
        /// </summary>
        public void RemoveAllPickupDropoffLayersAndSourcesFromMap()
        {
            // Same copy-then-remove pattern over point layers, matching ids that start with pickup
            // or dropoff.
            foreach (var layer in pointLayers.ToList())
            {
                if (layer.Id.StartsWith("pickup") || layer.Id.StartsWith("dropoff"))
                {
                    RemoveExistingLayer(layer.Id);
                    RemoveExistingSource(layer.SourceId);
                }
            }
        }

        /// <summary> /// Removes the coverage zones and meeting points.
        /// </summary>
        public void RemoveCoverageZonesAndMeetingPoints()
        {
        }

        /// <summary> /// Removes the existing layer.
        /// </summary>
        /// <param name="LayerId">Layer identifier.</param>
        public void RemoveExistingLayer(string LayerId)
        {
            // Empty lists return at once. The id is looked up in all three kinds and removed from
            // each list it is found in, from the map first and then from the list; an unknown id
            // does nothing.
            if (lineLayers.Count == 0 && pointLayers.Count == 0 && polygonLayers.Count == 0) return;
            var lineLayer = lineLayers.Find(x => x.Id == LayerId);
            var pointLayer = pointLayers.Find(x => x.Id == LayerId);
            var polygonLayer = polygonLayers.Find(x => x.Id == LayerId);
            if (lineLayer != null)
            {
                MapFunctions?.RemoveLayer(lineLayer.Id);
                lineLayers.Remove(lineLayer);
            }

            if (pointLayer != null)
            {
                MapFunctions?.RemoveLayer(pointLayer.Id);
                pointLayers.Remove(pointLayer);
            }

            if (polygonLayer != null)
            {
                MapFunctions?.RemoveLayer(polygonLayer.Id);
                polygonLayers.Remove(polygonLayer);
            }
        }

        /// <summary> /// Removes the existing source.
        /// </summary>
        /// <param name="sourceId">Source identifier.</param>
        public void RemoveExistingSource(string sourceId)
        {
            // Same pattern as RemoveExistingLayer, keyed by source id.
            if (lineSources.Count == 0 && pointSources.Count == 0 && polygonSources.Count == 0) return;
            var lineSource = lineSources.Find(x => x.Id == sourceId);
            var pointSource = pointSources.Find(x => x.Id == sourceId);
            var polygonSource = polygonSources.Find(x => x.Id == sourceId);
            if (lineSource != null)
            {
                MapFunctions?.RemoveSource(lineSource.Id);
                lineSources.Remove(lineSource);
            }

            if (pointSource != null)
            {
                MapFunctions?.RemoveSource(pointSource.Id);
                pointSources.Remove(pointSource);
            }

            if (polygonSource != null)
            {
                MapFunctions?.RemoveSource(polygonSource.Id);
                polygonSources.Remove(polygonSource);
            }
        }

        /// <summary> /// Removes the pickup dropoff layers and sources from map by lat lng.
        /// </summary>
        /// <param name="latitude">Latitude.</param>
        /// <param name="longitude">Longitude.</param>
        public void RemovePickupDropoffLayersAndSourcesFromMapByLatLng(double latitude, double longitude)
        {
            // Compares each recorded point source's position by exact double equality, so the
            // coordinates must match exactly what was drawn. Every matching point layer is
            // removed, whatever its id.
            foreach (var item in pointLayers.ToList())
            {
                // Sources whose data is not a single Feature, or whose geometry is not a Point,
                // are skipped.
                var src = pointSources.Find(x => x.Id == item.SourceId)?.Data as Feature;
                if (src != null)
                {
                    var lat = (src.Geometry as Point)?.Coordinates?.Latitude;
                    var lng = (src.Geometry as Point)?.Coordinates?.Longitude;
                    if (lat.HasValue && lng.HasValue)
                        if (lat == latitude)
                        {
                            if (lng == longitude)
                            {
                                RemoveExistingLayer(item.Id);
                                RemoveExistingSource(item.SourceId);
                            }
                        }
                }
            }
        }

        /// <summary> /// Updates the developer map tracking annotation.
        /// </summary>
        /// <param name="trackingCallback">Tracking callback.</param>
        public void UpdateDeveloperMapTrackingAnnotation(TrackingCallback trackingCallback)
        {
            // Grey-scale marker at the reported position, placed below trackingCar-layer so the
            // live car icon stays on top.
            AddPointLayerToMap("developer-trackingCar-layer", "developer-trackingCar-source", "FollowCarGrayScale",
                "FollowCarGrayScale.png",
                new LatLng(trackingCallback.Lat, trackingCallback.Lng), trackingCallback.Heading,
                "trackingCar-layer");
        }

        /// <summary> /// Updates the developer route tracking annotation.
        /// </summary>
        /// <param name="polylineAnnotation">Polyline annotation.</param>
        public void UpdateDeveloperRouteTrackingAnnotation(RoutePolyline polylineAnnotation)
        {
            // Route coordinates are converted to GeoPosition and drawn as a 3-wide grey line above
            // road-label when that layer exists.
            AddPolylineLayerToMap(
                "developer-route-layer", "developer-route-source", "#999999", 3,
                polylineAnnotation.Coordinates.Select(x => new GeoPosition(x.Lat, x.Long)).ToList(), "road-label");
        }

        /// <summary> /// Updates the map route annotations.
        /// </summary>
        /// <param name="originAddress">Origin address.</param>
        /// <param name="destinationAddress">Destination address.</param>
        /// <param name="padding">Padding.</param>
        public async Task UpdateMapRouteAnnotations(AddressViewModel originAddress, AddressViewModel destinationAddress,
            Thickness? padding = null)
        {
            // Waits for the route from the Mapbox service before touching the map. A null route
            // leaves any earlier route line in place and draws no new one.
            var routeAnnotation = await SharedApp.MapboxService.GetRoutePolyAnnotation(originAddress,
                destinationAddress);
            if (routeAnnotation != null)
                AddPolylineLayerToMap(
                    "address-route-layer", "address-route-source", "#333333", 3,
                    routeAnnotation.Coordinates.Select(x => new GeoPosition(x.Lat, x.Long))
                        .ToList(), "road-label");

            // Called without a null check, so originAddress and its position must be present; the
            // destination pin is optional.
            AddFromAddressLayerToMap(originAddress);
            if (destinationAddress?.Address != null)
                AddPointLayerToMap("to-address-layer", "to-address-source", "to-icon", "ToDetail.png",
                    new LatLng(
                        destinationAddress.Address.Position.Lat,
                        destinationAddress.Address.Position.Long));

            // Frames whatever address-route-source is recorded at this point; if none exists, the
            // camera stays put.
            AnimateMapCameraToLineSource("address-route-source", padding);
        }

        /// <summary> /// Adds the Quavotra route to map.
        /// </summary>
        /// <param name="route">Route.</param>
        /// <param name="originAddress">Origin address.</param>
        /// <param name="destinationAddress">Destination address.</param>
        /// <param name="padding">Padding.</param>
        public void AddQuavotraRouteToMap(FeatureCollection route, AddressViewModel originAddress = null,
            AddressViewModel destinationAddress = null, Thickness? padding = null)
        {
            // Same ids as UpdateMapRouteAnnotations, so either method replaces the other's route.
            // The given collection is used as is.
            var routeSource = new GeoJsonSource("address-route-source", route);

            var routeLayer = new LineLayer("address-route-layer", "address-route-source")
            {
                LineCap = "round",
                LineJoin = "round",
                LineWidth =
                    Device.RuntimePlatform == Device.Android ? 3 : Expression.Literal(3),
                LineColor = Expression.Color(Color.FromHex("#333333"))
            };
            // Removal happens after the new objects are built but before they are added, so the
            // old ids are free when AddSource runs. MapFunctions must be set, since it is used
            // without a null check.
            RemoveExistingLayer("address-route-layer");
            RemoveExistingSource("address-route-source");
            MapFunctions.AddSource(routeSource);

            // iOS anchors the line above building-number-label and other platforms above
            // road-label; if that layer is absent, the line goes on top.
            var aboveLayer = Device.RuntimePlatform == Device.iOS ? "building-number-label" : "road-label";
            if (Array.Find(MapFunctions.GetLayers(), x => x.Id == aboveLayer) != null)
            {
                MapFunctions.AddLayerAbove(routeLayer, aboveLayer);
            }
            else
            {
                MapFunctions.AddLayer(routeLayer);
            }

            lineSources.Add(routeSource);
            lineLayers.Add(routeLayer);

            // Here the origin pin is optional too, unlike in UpdateMapRouteAnnotations.
            if (originAddress != null) AddFromAddressLayerToMap(originAddress);
            if (destinationAddress?.Address != null)
                AddPointLayerToMap("to-address-layer", "to-address-source", "to-icon", "ToDetail.png",
                    new LatLng(
                        destinationAddress.Address.Position.Lat,
                        destinationAddress.Address.Position.Long));

            AnimateMapCameraToLineSource("address-route-source", padding);
        }

        /// <summary> /// Updates the tracking annotation.
        /// </summary>
        /// <param name="trackingCallback">Tracking callback.</param>
        public void UpdateMapTrackingAnnotation(TrackingCallback trackingCallback)
        {
            // The first call finds no source and creates the car marker; later calls only move it.
            var source = pointSources.Find(x => x.Id == "trackingCar-source")?.Data;

            var existingSource = source as Feature;
            if (existingSource != null)
            {
                existingSource = new Feature(new Point(new GeoPosition(trackingCallback.Lat, trackingCallback.Lng)));
                // Source and layer updates run on the main thread. The heading changes the icon
                // only when it is a number, so a NaN keeps the last rotation.
                Device.BeginInvokeOnMainThread(() =>
                {
                    MapFunctions?.UpdateSource("trackingCar-source", existingSource);
                    var layer = pointLayers.Find(x => x.Id == "trackingCar-layer");
                    if (layer != null)
                    {
                        if (!double.IsNaN(trackingCallback.Heading))
                            layer.IconRotate = trackingCallback.Heading;
                        MapFunctions?.UpdateLayer(layer);
                    }
                });
            }
            else
            {
                // A NaN heading becomes 0 for the first marker.
                AddPointLayerToMap("trackingCar-layer", "trackingCar-source", "FollowCar", "FollowCar.png",
                    new LatLng(trackingCallback.Lat, trackingCallback.Lng),
                    double.IsNaN(trackingCallback.Heading) ? 0 : trackingCallback.Heading);
            }


            // Every update, new or not, recentres the camera on the car with the default
            // 0.0028-degree box.
            AnimateCameraToPoint(new LatLng(trackingCallback.Lat, trackingCallback.Lng));
        }

        /// <summary> /// Updates the nearby cars annotations.
        /// </summary>
        /// <param name="newCars">Nearby cars.</param>
        public void UpdateNearbyCars(List<Car> newCars)
        {
            lock (mapCarsLock)
            {
                // When nearby cars are hidden or the list is null, every car marker is removed and
                // currentCarLayers ends empty.
                if (!ShowNearbyCars || newCars == null)
                {
                    foreach (var layer in currentCarLayers.ToList())
                    {
                        currentCarLayers.Add(layer);
                    }

                    foreach (var layer in currentCarLayers.ToList())
                    {
                        RemoveExistingLayer("mapcar-" + layer.Name + "-layer");
                        RemoveExistingSource("mapcar-" + layer.Name + "-source");
                        currentCarLayers.Remove(layer);
                    }

                    return;
                }

                // Snapshot of what is drawn, taken before any change, so both comparisons below
                // use the same state.
                var previousCars = currentCarLayers.ToList();

                // Remove cars as they come outside the bounding box
                foreach (var layer in previousCars.Where(pc =>

                    !newCars.Any(nc =>
                        nc.Name == pc.Name && nc.Coordinate.Latitude == pc.Coordinate.Latitude &&
                        nc.Coordinate.Longitude == pc.Coordinate.Longitude)))
                {
                    RemoveExistingLayer("mapcar-" + layer.Name + "-layer");
                    RemoveExistingSource("mapcar-" + layer.Name + "-source");
                    currentCarLayers.Remove(layer);
                }

                // New or moved cars are drawn after the removals. In the other order, the removal
                // would delete the marker just added under the same mapcar id. For example, car A
                // moving from (1, 2) to (1, 3) is removed above and drawn again here.
                foreach (var newCar in newCars.Where(nc =>
                    !previousCars.Any(pc =>
                        pc.Name == nc.Name && pc.Coordinate.Latitude == nc.Coordinate.Latitude &&
                        pc.Coordinate.Longitude == nc.Coordinate.Longitude)))
                {
                    AddPointLayerToMap("mapcar-" + newCar.Name + "-layer",
                        "mapcar-" + newCar.Name + "-source", "FollowCar", "FollowCar.png",
                        new LatLng(newCar.Coordinate.Latitude, newCar.Coordinate.Longitude),
                        newCar.Coordinate.Heading);

                    // Only the Car is recorded; the list holds cars, not layers.
                    currentCarLayers.Add(newCar);
                }
            }
        }

        /// <summary> /// Updates the user location layer.
        /// </summary>
        /// <param name="latlng">Latlng.</param>
        /// <param name="accuracy">Accuracy.</param>
        public void UpdateUserLocationLayer(LatLng latlng, double accuracy)
        {
            // Stored before the visibility check, so the pulse radius uses the latest accuracy.
            lastKnownUserAccuracy = accuracy;
            if (!ShowUserLocation)
            {
                // Tear-down runs only when both the dot layer and the source exist. The pulse is
                // stopped, then the source and the four circle layers go, so the next visible
                // update rebuilds them.
                if (userPositionLayer != null && userPositionSource != null)
                {
                    // Remove the layer if it already exists.
                    StopPositionPulseAnimation();
                    // These layers and this source are not in the tracked lists, so they are
                    // removed directly by id.
                    MapFunctions?.RemoveSource(userPositionSource.Id);
                    userPositionSource = null;
                    MapFunctions?.RemoveLayer(userPositionLayer.Id, "user-position-shadow-layer",
                        "user-position-border-layer", "user-position-accuracy-layer");
                    userPositionLayer = null;
                    userPositionAccuracyLayer = null;
                    userPositionShadowLayer = null;
                    userPositionBorderLayer = null;
                }

                return;
            }


            // If the source for the user position point doesn't already exist, create it
            if (userPositionSource == null)
            {
                // The user-position source and circle layers live in their own fields, so
                // RemoveExistingLayer and RemoveExistingSource never touch them.
                userPositionSource = new GeoJsonSource
                {
                    Id = "user-position-source",
                    Data = new Feature(new Point(new GeoPosition(latlng.Lat, latlng.Long)))
                };

                MapFunctions?.AddSource(userPositionSource);
            }
            else
            {
                // Otherwise, update it
                userPositionSource.Data = new Feature(new Point(new GeoPosition(latlng.Lat, latlng.Long)));
                MapFunctions?.UpdateSource(userPositionSource.Id, userPositionSource.Data);
            }

            // The four layers are created together, so userPositionLayer being null stands for all
            // of them.
            if (userPositionLayer == null)
            {
                // Starts invisible with radius 0; the pulse animation grows and fades it.
                userPositionAccuracyLayer = new CircleLayer("user-position-accuracy-layer", userPositionSource.Id)
                {
                    CircleRadius = 0,
                    CircleOpacity = 0,
                    CircleColor = Application.Current.Resources["AppAccentColorString"].ToString()
                };


                // Shadow, white border and accent dot share the source; radii 14, 11 and 8 nest
                // them as rings around the same point.
                userPositionShadowLayer = new CircleLayer("user-position-shadow-layer", userPositionSource.Id)
                {
                    CircleRadius = 14,
                    CircleColor = "#666666",
                    CircleBlur = 0.5
                };

                userPositionBorderLayer = new CircleLayer("user-position-border-layer", userPositionSource.Id)
                {
                    CircleRadius = 11,
                    CircleColor = "#FFFFFF"
                };

                userPositionLayer = new CircleLayer("user-position-layer", userPositionSource.Id)
                {
                    CircleRadius = 8,
                    CircleColor = Application.Current.Resources["AppAccentColorString"].ToString()
                };
                MapFunctions?.AddLayer(userPositionAccuracyLayer, userPositionShadowLayer, userPositionBorderLayer,
                    userPositionLayer);

                // Started only when the layers are created; the running flag blocks a second
                // start.
                StartPositionPulseAnimation();
            }
            else
            {
                // Otherwise, update layers.
                MapFunctions?.UpdateLayer(userPositionAccuracyLayer);
                MapFunctions?.UpdateLayer(userPositionShadowLayer);
                MapFunctions?.UpdateLayer(userPositionBorderLayer);
                MapFunctions?.UpdateLayer(userPositionLayer);
            }
        }

        private void AddImageToMap(string imageId, string imagefileName)
        {
            // Keyed by id only, so a second call with the same id and another file keeps the first
            // image. The image is recorded even when MapFunctions is null, and this method then
            // never sends it to the map.
            var pointImage = pointImages.Find(x => x.Id == imageId);
            if (pointImage == null)
            {
                var iconImage = new IconImageSource {Id = imageId, Source = imagefileName};
                MapFunctions?.AddStyleImage(iconImage);
                pointImages.Add(iconImage);
            }
        }

        /// <summary>
        /// Bound to DidFinishLoadingStyleCommand; it does nothing with the style.
        /// </summary>
        private void FinishedLoadingMapStyle(MapStyle mapStyle)
        {
        }

        private void StartPositionPulseAnimation()
        {
            if (isUserPulseAnimationRunning)
                return;

            isUserPulseAnimationRunning = true;


            // Animation to scale down the inner dot
            var innerDotAnimationDown = new Animation(v =>
                {
                    // The callbacks check for null because UpdateUserLocationLayer sets the layer
                    // fields to null when the dot is hidden.
                    if (userPositionLayer != null)
                    {
                        userPositionLayer.CircleRadius = v;
                        MapFunctions?.UpdateLayer(userPositionLayer);
                    }
                },
                8.5, 7);

            // Animation to scale up the inner dot
            var innerDotUpAnimation = new Animation(v =>
                {
                    if (userPositionLayer != null)
                    {
                        userPositionLayer.CircleRadius = v;
                        MapFunctions?.UpdateLayer(userPositionLayer);
                    }
                },
                7, 8.5);

            // Animation for the outer dot transparency and radius animation
            var transAnimation = new Animation(v =>
            {
                // Custom animation formula for the transparency and size changes to make it look like a radiating pulse
                if (userPositionAccuracyLayer != null)
                {
                    // v runs from 0 to 1 over the first half of each cycle, and above 0.95 the
                    // halo is cleared. For example, at v = 0.5 with accuracy 20 the halo has
                    // opacity 0.25 and radius 10; at v = 0.96 both are 0.
                    if (v > 0.95)
                    {
                        userPositionAccuracyLayer.CircleOpacity = 0;
                        userPositionAccuracyLayer.CircleRadius = 0;
                    }
                    else
                    {
                        const double maxInitialOpacity = 0.5;
                        var opacity = maxInitialOpacity * (1 - v);

                        userPositionAccuracyLayer.CircleOpacity = opacity;
                        // The radius grows linearly up to the last accuracy value; no unit
                        // conversion is applied.
                        userPositionAccuracyLayer.CircleRadius = v * lastKnownUserAccuracy;
                    }

                    MapFunctions?.UpdateLayer(userPositionAccuracyLayer);
                }
            }, 0, 1);

            // Compose the animations.
            var parentAnimation = new Animation();
            // Child timings are fractions of the cycle. The dot shrinks from 8.5 to 7 in the first
            // half and grows back in the second, while the halo expands and fades in the first
            // half only.
            parentAnimation.Add(0, 0.5, innerDotAnimationDown);
            parentAnimation.Add(0.5, 1, innerDotUpAnimation);
            parentAnimation.Add(0, 0.5, transAnimation);

            // Committed on this IAnimatable with a 16 ms frame rate and a 4000 ms cycle under
            // SinOut easing. The repeat callback always returns true, so it loops until
            // StopPositionPulseAnimation aborts it by the same name.
            parentAnimation.Commit(this, "userPositionAnimation", 16, 4000, Easing.SinOut, null,
                () => { return true; });
        }

        private void StopPositionPulseAnimation()
        {
            if (!isUserPulseAnimationRunning)
                return;

            isUserPulseAnimationRunning = false;

            // The name must match the one used in Commit.
            this.AbortAnimation("userPositionAnimation");
        }

        public Zone UserIsInsideMeetingPointArea(Position position)
        {
            // Returns null when there are no nearby zones or no position.
            if (NorviRiaDispatchService.NearbyZones?.Zones == null || position == null)
                return null;
            // Only zones flagged as meeting points are tested, in list order, and the first
            // containing zone that passes wins.
            foreach (var zone in NorviRiaDispatchService.NearbyZones.Zones.Where(x => x.IsMeetingPoint))
            {
                // Zones without coverage positions are skipped.
                if (zone.CoveragePositions != null)
                {
                    if (NorviRiaDispatchService.IsPointInPolygon(zone.CoveragePositions,
                        position.ToCoordinate()))
                    {
                        // Once an origin address is set, a containing zone is returned only if
                        // AddressesIsInZoneSet accepts its id; otherwise the search moves to the
                        // next zone. With no origin, any containing zone is returned.
                        // RootPageViewModel must be non-null here.
                        if (RootPageViewModel.OrderViewModelParameters.OriginAddress.Address != null)
                        {
                            if (!RootPageViewModel.AddressesIsInZoneSet(zone.Id)) continue;
                            return zone;
                        }

                        return zone;
                    }
                }
            }

            return null;
        }

        internal void MoveMapToConfigurationBounds()
        {
            // Bounds come from the app configuration's north-east and south-west corners;
            // LatLngBounds takes south-west first.
            var ne = new LatLng(SharedApp.AppConfiguration.NELatitude, SharedApp.AppConfiguration.NELongitude);
            var sw = new LatLng(SharedApp.AppConfiguration.SWLatitude, SharedApp.AppConfiguration.SWLongitude);
            var cameraBounds = new LatLngBounds(sw, ne);
            var cameraUpdate = new CameraBounds(cameraBounds, new Thickness(20, 20, 20, 20));
            // Uses the AnimateCamera overload without a duration, with 20 padding on every side,
            // posted to the main thread.
            Device.BeginInvokeOnMainThread(() => { MapFunctions?.AnimateCamera(cameraUpdate); });
        }
    }
}
