/*
 * Builds a COLLADA 1.4.1 XML document from a Model and saves it. Prepare empties the document,
 * rebuilds the root, appends the asset, visual scene, geometry, scene and material sections, then
 * walks the mesh tree recursively starting from meshes whose parentId is 0. Scene nodes reach
 * geometries through "#mesh" plus an index string and materials through "mat_" plus the material
 * Id, so the index built in CreateCollectMesh must be the one CreateGeometryNode writes.
 * CreateLibraryVisualScenes and CreateLibraryGeometries set the shared sceneNode and meshNode
 * fields and must run before any scene or geometry node is added.
 */
using Velveren.Common;
using Velveren.Geometry;
using System.Xml;

namespace Velveren.Export
{
    /// <summary>
    /// Export format named "DAE"; SaveModel overrides the hook declared in Base.
    /// </summary>
    internal class DAE : Base, Interface.IExport
    {
        /// <summary>
        /// One XML document reused across exports; Clean empties it and CreateRoots puts back the
        /// declaration and COLLADA root.
        /// </summary>
        private XmlDocument? doc;
        /// <summary>
        /// Set by CreateLibraryVisualScenes to the RengaScene node; top-level meshes are appended
        /// under it.
        /// </summary>
        public XmlElement? sceneNode;
        /// <summary>
        /// Set by CreateLibraryGeometries to library_geometries; CreateGeometryNode appends every
        /// geometry here and fails while it is still null.
        /// </summary>
        private XmlNode? meshNode;

        /// <summary>
        /// Counts how often each scene name was used in CreateSceneNode; Clean does not reset it,
        /// so numbering carries over between Prepare calls on the same instance.
        /// </summary>
        private Dictionary<string, int> groupNameNum = new Dictionary<string, int>();
        /// <summary>
        /// Builds the root right away; Prepare clears and rebuilds it again before each save.
        /// </summary>
        public DAE()
        {
            Name = "DAE";
            doc = new XmlDocument();
            CreateRoots();
        }

        public void CreateRoots()
        {
            // On an empty document DocumentElement is null, and InsertBefore with a null reference
            // node appends the declaration as the first child.
            XmlDeclaration xmldecl = doc!.CreateXmlDeclaration("1.0", "UTF-8", "no");
            XmlElement? root = doc.DocumentElement;
            doc.InsertBefore(xmldecl, root);
            // Сделать корневой элемент
            XmlElement? exportElement = doc.CreateElement("COLLADA");
            exportElement.SetAttribute("version", "1.4.1");
            exportElement.SetAttribute("xmlns", "http://www.collada.org/2005/11/COLLADASchema");
            doc.AppendChild(exportElement);
        }
        public void Clean()
        {
            // RemoveAll drops every child, the declaration and COLLADA root included, so
            // CreateRoots must follow before any method that selects //COLLADA.
            doc!.RemoveAll();
        }

        /// <summary>
        /// Экспорт модели в файл
        /// </summary>
        /// <param name="model">Модель</param>
        /// <param name="filePath">Путь к файлу</param>
        protected override void SaveModel(Model model, string filePath)
        {
            // Prepare rebuilds the whole document from the model before Save writes it to
            // filePath, replacing any existing file.
            Prepare(model);
            doc!.Save(filePath);
        }

        /// <summary>
        /// Создать блок asset
        /// </summary>
        /// <param name="muiltiplier">Множитель</param>
        public void CreateAsset(float muiltiplier)
        {
            // Each section method finds the root with this XPath; the null-forgiving operator
            // means a missing COLLADA element throws on AppendChild.
            XmlNode exportElement = doc!.SelectSingleNode(@"//COLLADA")!;

            XmlElement asset = doc!.CreateElement("asset");
            exportElement.AppendChild(asset);

            XmlElement contributor = doc.CreateElement("contributor");
            asset.AppendChild(contributor);

            XmlElement authoring_tool  = doc.CreateElement("authoring_tool");
            authoring_tool.InnerText = "Awada";
            contributor.AppendChild(authoring_tool);

            XmlElement created = doc.CreateElement("created");
            // Local time in a fixed pattern.
            created.InnerText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            asset.AppendChild(created);

            XmlElement unit = doc.CreateElement("unit");
            unit.SetAttribute("name", "millimeter");
            // The meter attribute gives one unit's size in meters: muiltiplier 1 gives 1/1/1000 =
            // 0.001, muiltiplier 10 gives 0.0001.
            float metter = ((1 / muiltiplier) / 1000);
            // ToString follows the current culture, so a comma decimal separator is swapped for a
            // dot.
            unit.SetAttribute("meter", metter.ToString().Replace(",", "."));
            asset.AppendChild(unit);

            XmlElement up_axis = doc.CreateElement("up_axis");
            up_axis.InnerText = "Z_UP";
            asset.AppendChild(up_axis);
        }

        /// <summary>
        /// Создать библиотеку сцен
        /// </summary>
        public void CreateLibraryVisualScenes()
        {
            XmlNode exportElement = doc!.SelectSingleNode(@"//COLLADA")!;

            XmlElement library_visual_scenes = doc.CreateElement("library_visual_scenes");
            exportElement.AppendChild(library_visual_scenes);

            XmlElement visual_scene = doc.CreateElement("visual_scene");
            library_visual_scenes.AppendChild(visual_scene);
            // The id "Scene" is what CreateScene's instance_visual_scene url "#Scene" points to.
            visual_scene.SetAttribute("id", "Scene");
            visual_scene.SetAttribute("name", "Export");

            XmlElement node = doc.CreateElement("node");
            node.SetAttribute("name", "RengaScene");
            visual_scene.AppendChild(node);

            // Prepare passes this node to CreateCollectMesh as the parent of top-level meshes.
            sceneNode = node;
        }

        /// <summary>
        /// Создать библиотеку геометрий
        /// </summary>
        public void CreateLibraryGeometries()
        {
            /*
             <library_geometries>
		        <geometry id="mesh0">
                </geometry>
	        </library_geometries>
         */
            XmlNode exportElement = doc!.SelectSingleNode(@"//COLLADA")!;

            XmlElement library_geometries  = doc.CreateElement("library_geometries");
            exportElement.AppendChild(library_geometries);

            meshNode = library_geometries!;
        }

        /// <summary>
        /// Создать иерархию сцены
        /// </summary>
        /// <param name="groupId">Id меша</param>
        /// <param name="groupName">Название меша</param>
        public XmlElement CreateSceneNode(bool allowChangeName, string groupId, string groupName, string type, Geometry.Material? material)
        {
            // Returns how often Name was seen before and then bumps the count: the first call for
            // a name gives 0 and stores 1, the second gives 1 and stores 2.
            int GetNextNum(string Name)
            {
                if (groupNameNum.TryGetValue(Name, out var val))
                {
                    groupNameNum[Name] = val + 1;
                    return val;
                }

                groupNameNum.Add(Name, 1);
                return 0;
            }
            // Names are cut to 150 characters before the id is appended, so the final name can
            // still be longer.
            groupName = groupName.Length>150 ? groupName.Substring(0,150) : groupName;

            if (allowChangeName) // разрешено изменять имена
            {
                // With renaming allowed the index is appended and repeats get a suffix: a second
                // "Main_Wall_42_00" becomes "Main_Wall_42_00#1".
                groupName += groupId;
                int findNum = GetNextNum(groupName);
                if (findNum != 0)
                {
                    groupName = groupName + "#" + findNum.ToString();
                }
            }

            XmlElement node = doc.CreateElement("node");
            // The id uses the plain groupId, so it does not change when the name gets a suffix.
            node.SetAttribute("id", "id_item" + groupId);
            node.SetAttribute("name", groupName);

            // Nodes of type "group" are only containers and get no instance_geometry.
            if (groupName != null && type != "group")
            {
                XmlElement instance_geometry = doc.CreateElement("instance_geometry");
                // Must match the geometry id "mesh"+groupId that CreateGeometryNode writes for the
                // same index.
                instance_geometry.SetAttribute("url", "#mesh" + groupId);
                node.AppendChild(instance_geometry);

                XmlElement bind_material = doc.CreateElement("bind_material");
                instance_geometry.AppendChild(bind_material);

                XmlElement technique_common = doc.CreateElement("technique_common");
                bind_material.AppendChild(technique_common);

                XmlElement instance_material = doc.CreateElement("instance_material");
                // symbol matches the triangles' material attribute "mat_name_"+materialId and
                // target matches CreateMaterial's id "mat_"+Id; a material is required whenever
                // type is not "group".
                instance_material.SetAttribute("symbol", "mat_name_" + material.Id);
                instance_material.SetAttribute("target", "#mat_" + material.Id);
                technique_common.AppendChild(instance_material);

                XmlElement bind_vertex_input = doc.CreateElement("bind_vertex_input");
                bind_vertex_input.SetAttribute("semantic", "UVSET0");
                bind_vertex_input.SetAttribute("input_semantic", "TEXCOORD");
                bind_vertex_input.SetAttribute("input_set", "0");
                instance_material.AppendChild(bind_vertex_input);
            }

            return node;
        }

        /// <summary>
        /// Создает полигон в иерархии сцены
        /// </summary>
        /// <param name="groupId">Id вершин меша</param>
        /// <param name="groupName">Имя меша</param>
        /// <param name="arrayPosition">Массив вершин меша</param>
        /// <param name="arrayIndex">Массив полигонов меша</param>
        /// <param name="arrayNormal">Массив нормалей меша</param>
        /// <param name="cntVertex">Количество вершин меша</param>
        public void CreateGeometryNode(string groupId, string groupName, string arrayPosition, string arrayIndex, string arrayNormal, int cntVertex, int materialId)
        {
            XmlElement geometry = doc.CreateElement("geometry");
            geometry.SetAttribute("id", "mesh" + groupId);
            geometry.SetAttribute("name", groupName);
            meshNode!.AppendChild(geometry);

            XmlElement mesh = doc.CreateElement("mesh");
            geometry.AppendChild(mesh);

            // Positions get id "mesh_positions"+groupId, and normals get
            // "mesh_positions_normal"+groupId because "_normal" goes in front of the index before
            // CreateSource adds its own prefix.
            CreateSource(mesh, groupId, arrayPosition, cntVertex);
            CreateSource(mesh, "_normal" + groupId, arrayNormal, cntVertex);

            // vertices holds both the position and the normal input; triangles refer to it through
            // one VERTEX input at offset 0, so arrayIndex has one index per corner.
            XmlElement vertices = doc.CreateElement("vertices");
            vertices.SetAttribute("id", "mesh_vertices" + groupId);
            XmlElement input = doc.CreateElement("input");
            input.SetAttribute("semantic", "POSITION");
            input.SetAttribute("source", "#mesh_positions" + groupId);
            vertices.AppendChild(input);

            mesh.AppendChild(vertices);

            XmlElement inputNormal = doc.CreateElement("input");
            inputNormal.SetAttribute("semantic", "NORMAL");
            inputNormal.SetAttribute("source", "#mesh_positions_normal" + groupId);
            vertices.AppendChild(inputNormal);
            mesh.AppendChild(vertices);

            XmlElement triangles = doc.CreateElement("triangles");
            triangles.SetAttribute("material", "mat_name_" + materialId);
            // cntVertex arrives as triangles × 9 floats, so dividing by 9 gives the triangle
            // count: 4 triangles → 36 → count "4".
            triangles.SetAttribute("count",(cntVertex/(3*3)).ToString());

            XmlElement inputVertex = doc.CreateElement("input");
            inputVertex.SetAttribute("semantic", "VERTEX");
            inputVertex.SetAttribute("source", "#mesh_vertices" + groupId);
            inputVertex.SetAttribute("offset", "0");
            triangles.AppendChild(inputVertex);

            XmlElement index = doc.CreateElement("p");
            // With a single input, COLLADA reads three consecutive values of this list as one
            // triangle.
            index.InnerText = arrayIndex;
            triangles.AppendChild(index);

            mesh.AppendChild(triangles);
        }

        /// <summary>
        /// Создать запись об источнике
        /// </summary>
        /// <param name="mesh">Родительская нода типа mesh</param>
        /// <param name="groupName">Id источника</param>
        /// <param name="arrayPosition">Текстовый массив источника</param>
        /// <param name="cntPositions">Количество элементов источника</param>
        public void CreateSource(XmlElement mesh, string groupName, string arrayPosition, int cntPositions)
        {
            XmlElement source = doc.CreateElement("source");
            source.SetAttribute("id", "mesh_positions" + groupName);

            XmlElement float_array = doc.CreateElement("float_array");
            float_array.SetAttribute("id", "mesh_positions_array" + groupName);
            // count is the number of floats; the accessor count below is that divided by the
            // stride 3, e.g. 36 floats → 12 points.
            float_array.SetAttribute("count", cntPositions.ToString());
            float_array.InnerText = arrayPosition;
            source.AppendChild(float_array);

            CreateTechniqueCommon(source, (cntPositions / 3), "mesh_positions_array" + groupName);

            mesh.AppendChild(source);
        }

        /// <summary>
        /// Describes the float array as XYZ triples; stride 3 and the three params only agree with
        /// cnt if cnt is the float count divided by 3.
        /// </summary>
        public void CreateTechniqueCommon(XmlNode source, int cnt, string sourceName)
        {
            XmlElement technique_common = doc.CreateElement("technique_common");
            XmlElement accessor = doc.CreateElement("accessor");
            accessor.SetAttribute("source", "#" + sourceName);
            accessor.SetAttribute("count", cnt.ToString());
            accessor.SetAttribute("stride", "3");

            XmlElement CreateParam(string axis)
            {
                XmlElement param = doc.CreateElement("param");
                param.SetAttribute("name", axis);
                param.SetAttribute("type", "float");
                return param;
            }

            accessor.AppendChild(CreateParam("X"));
            accessor.AppendChild(CreateParam("Y"));
            accessor.AppendChild(CreateParam("Z"));

            technique_common.AppendChild(accessor);

            source.AppendChild(technique_common);
        }

        /// <summary>
        /// Создать запись о сцене
        /// </summary>
        public void CreateScene()
        {
            /*
                <scene>
			        <instance_visual_scene url="#Scene" />
		        </scene>
             */
            XmlElement scene = doc.CreateElement("scene");
            XmlElement instance_visual_scene = doc.CreateElement("instance_visual_scene");
            // Points at the visual_scene whose id CreateLibraryVisualScenes set to "Scene".
            instance_visual_scene.SetAttribute("url", "#Scene");
            scene.AppendChild(instance_visual_scene);

            doc.SelectSingleNode(@"//COLLADA")!.AppendChild(scene);
        }
        public XmlElement CreateMaterialLibrary()
        {
            /*
                <library_materials>
                </library_materials>
             */
            XmlElement library_materials = doc.CreateElement("library_materials");

            // Sections are appended in call order, so the sequence in Prepare decides their order
            // in the file.
            doc.SelectSingleNode(@"//COLLADA")!.AppendChild(library_materials);
            return library_materials;
        }
        public XmlElement CreateEffectsLibrary()
        {
            XmlElement library_effects = doc.CreateElement("library_effects");

            doc.SelectSingleNode(@"//COLLADA")!.AppendChild(library_effects);
            return library_effects;
        }
        public XmlElement CreateMaterial(Geometry.Material? mat)
        {
            /*
                 <material id="mat1">
                </material>
             */
            XmlElement effect = doc.CreateElement("material");
            // Links the chain: scene nodes target "#mat_"+Id, and this instance_effect points to
            // the "eff_"+Id effect that CreateEffect builds for the same material.
            effect.SetAttribute("id", "mat_" + mat.Id);
            effect.SetAttribute("name", mat.Name);

            XmlElement binding = doc.CreateElement("instance_effect");
            binding.SetAttribute("url","#eff_"+mat.Id);
            effect.AppendChild(binding);

            return effect;
        }

        public XmlElement CreateEffect(Geometry.Material? mat)
        {
            /*
                 <effect id="eff_6606860">
                        <profile_COMMON>
                        <technique sid="COMMON">
                            <lambert>
                                <index_of_refraction>
                                    <float sid="ior">1.45</float>
                                </index_of_refraction>
                                <diffuse>
                                    <color>0.8 0.8 0.8 1</color>
                                </diffuse>
                            </lambert>
                        </technique>
				    </profile_COMMON>
			</effect>
             */
            XmlElement effect = doc.CreateElement("effect");
            effect.SetAttribute("id", "eff_" + mat.Id);

            XmlElement profile_COMMON = doc.CreateElement("profile_COMMON");
            effect.AppendChild(profile_COMMON);

            XmlElement technique = doc.CreateElement("technique");
            technique.SetAttribute("sid", "COMMON");
            profile_COMMON.AppendChild(technique);

            XmlElement lambert = doc.CreateElement("lambert");
            technique.AppendChild(lambert);

            XmlElement index_of_refraction = doc.CreateElement("index_of_refraction");
            XmlElement float_ior = doc.CreateElement("float");
            float_ior.SetAttribute("sid", "ior");
            float_ior.InnerText = "1.45";
            index_of_refraction.AppendChild(float_ior);
            lambert.AppendChild(index_of_refraction);

            XmlElement diffuse = doc.CreateElement("diffuse");
            lambert.AppendChild(diffuse);

            XmlElement color = doc.CreateElement("color");
            // Byte channels are scaled to 0–1: Red 255 gives 1 and Alpha 128 gives 0.5019608;
            // commas are swapped for dots for comma-decimal cultures.
            color.InnerText = $"{(float)mat.Diffuse.Red / 255} {(float)mat.Diffuse.Green / 255} {(float)mat.Diffuse.Blue / 255} {(float)mat.Diffuse.Alpha / 255}".Replace(",", ".");
            diffuse.AppendChild(color);

            // Добавление прозрачности, если требуется
            if (mat.Diffuse.Alpha != 255)
            {
                // Only materials with alpha other than 255 get a transparent element, carrying the
                // alpha as its fourth component.
                XmlElement transparent = doc.CreateElement("transparent");
                XmlElement colorTransparent = doc.CreateElement("color");
                colorTransparent.InnerText = $"0 0 0 {(float)mat.Diffuse.Alpha / 255f}".Replace(",", ".");
                transparent.AppendChild(colorTransparent);
                lambert.AppendChild(transparent);

            }

            return effect;
        }
        public void CreateMaterials(List<Geometry.Material>? materials)
        {
            // A null list writes neither library_materials nor library_effects.
            if (materials != null)
            {
                XmlElement library_materials = CreateMaterialLibrary();
                XmlElement library_effects = CreateEffectsLibrary();
                foreach (Geometry.Material mat in materials)
                {
                    XmlElement material = CreateMaterial(mat);
                    XmlElement effect = CreateEffect(mat);

                    library_materials.AppendChild(material);
                    library_effects.AppendChild(effect);
                }
            }
        }
        /// <summary>
        /// Подготовить Позиции, Полигоны, Нормали для формирования полигонов
        /// </summary>
        /// <param name="model">Модель</param>
        public void Prepare(Model model)
        {
            // Order matters: Clean wipes everything, CreateRoots restores the root, and the two
            // library calls set sceneNode and meshNode before CreateCollectMesh uses them.
            Clean();
            CreateRoots();
            CreateAsset(model.muiltiplier);
            CreateLibraryVisualScenes();
            CreateLibraryGeometries();
            CreateScene();
            CreateMaterials(model.materials.materials);

            // A null Id starts from meshes whose parentId is 0; any other Id writes that mesh and
            // recurses into the meshes whose parentId equals it.
            void CreateCollectMesh(int? Id, XmlElement nodeCurrent, int depth)
            {
                try
                {
                    if (Id == null) // id не указан, значит это коллекция
                    {
                        var filterZeroParentMeshes = model.meshes
                      .FindAll(p => p.parentId == 0)
                      .Select((v, i) => (v, i));

                        foreach (var mesh in filterZeroParentMeshes)
                        {
                            Mesh meshChild = mesh.v;
                            // Top-level meshes start at depth 0 and hang under the RengaScene
                            // node.
                            CreateCollectMesh(meshChild.id, sceneNode, 0);

                        }
                    }
                    else
                    {
                        Mesh? meshCurrent = model.meshes.Find(p => p.id == Id);
                        bool isNeedGroup = true; // группировать ноды?

                        if (meshCurrent.properties != null)
                        {
                            // A mesh counts as navigational when one of its property names is in
                            // the cat synonym list with a non-empty value; such a mesh is written
                            // as a single node without per-grid grouping or renaming.
                            int countNavigations = (from p in meshCurrent.properties
                                                    where (model.sinonims.similary.cat.Contains(p.Name) && p.Value != null && p.Value.ToString().Length > 0)
                                                    select p.Value).Count<object>();
                            if (countNavigations > 0) // если данный объект навигационный - то НЕ нужна группировка
                            {
                                isNeedGroup = false;
                            }
                        }


                        if (meshCurrent != null && meshCurrent.type != null)
                        {
                            List<Mesh> children = model.meshes.FindAll(p => p.parentId == Id); // ищем дочерние к текущему объекту с таким id и заполняем
                            int countChild = children.Count;
                            // Example: type "Wall Part", id 42, no children, depth 0 gives
                            // "_WallPart_42_0", and grid indices then append 0, 1 and so on, as in
                            // "_WallPart_42_00".
                            string currentIndex = "_" + meshCurrent.type.Replace(" ", "") + "_" + meshCurrent.id; // индекс для триангулей, всегда по типу класса меша

                            // A mesh with children raises depth before its index is built, so a
                            // parent and a leaf at the same level get different suffixes.
                            if (countChild > 0)
                            {
                                depth++;
                            } // присваиваем deepNumber у того, кто становится folder, и будет иметь в себе детей 

                            currentIndex = $"{currentIndex}_{depth}";

                            XmlElement nodeChildCurrent;

                            if (isNeedGroup) // нужно группировать местами
                            {
                                // Grouped output is a wrapper node with the mesh's id and name,
                                // holding one scene node and one geometry per grid, both keyed by
                                // currentIndex plus the grid's position.
                                XmlElement node = doc.CreateElement("node");
                                node.SetAttribute("id", meshCurrent.id.ToString());
                                node.SetAttribute("name", meshCurrent.name.ToString());
                                int subNum = 0;
                                foreach (Grid grid in meshCurrent.grids)
                                {
                                    Geometry.Material material = model.materials.materials.Find(p => p.Id == grid.materialId);
                                    // isNeedGroup is true here, so each grid's scene name is its
                                    // gridType plus the index, with "#n" added on repeats.
                                    XmlElement nodeItem = CreateSceneNode(isNeedGroup, currentIndex + subNum, grid.gridType, meshCurrent.type, material);
                                    node.AppendChild(nodeItem);
                                    subNum++;
                                }

                                nodeCurrent.AppendChild(node);

                                if (meshCurrent.type != "group")
                                {
                                    int gridCount = 0;
                                    foreach (var grid in meshCurrent.grids)
                                    {
                                        // The count argument is triangles × 3 × 3 floats, which
                                        // CreateGeometryNode divides back into triangles.
                                        CreateGeometryNode(currentIndex + gridCount, meshCurrent.name + " " + grid.gridType, grid.GetVerticesAsString(), grid.GetVerticesIndexAsString(), grid.GetNormalsAsString(false), grid.triangles.Count * 3 * 3, grid.materialId);
                                        gridCount++;
                                    }
                                }
                                nodeChildCurrent = node;
                            }
                            else
                            {
                                // Ungrouped output uses the mesh's own material, name and geometry
                                // under the plain currentIndex; allowChangeName is false, so the
                                // name stays as given.
                                Geometry.Material material = model.materials.materials.Find(p => p.Id == meshCurrent.materialId);
                                XmlElement nodeItem = CreateSceneNode(isNeedGroup, currentIndex, meshCurrent.name, meshCurrent.type, material); // создаем элемент сцены
                                nodeCurrent.AppendChild(nodeItem);

                                if (meshCurrent.type != "group")
                                {
                                    CreateGeometryNode(currentIndex, meshCurrent.name, meshCurrent.GetVerticesAsString(), meshCurrent.GetVerticesIndexAsString(), meshCurrent.GetNormalsAsString(false), meshCurrent.GetTriangleCount() * 3 * 3, meshCurrent.materialId);
                                }

                                nodeChildCurrent = nodeItem;
                            }

                            for (int i = 0; i < countChild; i++) // циклически заполняем потомками
                            {
                                // ++depth runs before each call, so siblings get different depths:
                                // at depth 1, three children get 2, 3 and 4.
                                CreateCollectMesh(children[i].id, nodeChildCurrent, ++depth);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged per mesh and the walk goes on with the caller's next
                    // child; nodes appended before the error stay in the document.
                    logger.Warn($"Ошибка экспорта меша #{Id} {e.Message}");
                }
            }

            // The -1 is never used as a depth, since the null-Id branch passes 0 to each top-level
            // mesh.
            CreateCollectMesh(null, sceneNode!, -1);
        }
    }
}
