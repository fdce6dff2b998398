/*
 * Builds a fixed contract object that describes a staged mechanical semantic analysis pipeline,
 * and supplies two small geometry helpers for hole and face evidence. BuildSemanticFusionContract
 * takes no input and returns a new SemanticFusionContract. Its lists and dictionaries are text
 * specifications that refer to one another by field names and ids. FindEntryFaceCandidates ranks
 * planar faces that could be a hole's entry face by how closely their normals line up with the
 * hole axis and how near they sit along it. FaceRef turns a face into a "component:face#index"
 * string. The three methods share no state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal partial class Program
{
    /// <summary>
    /// Each call constructs a new SemanticFusionContract with its own lists and dictionaries and
    /// caches nothing, so a caller may change the returned object without affecting later calls. No
    /// input changes the content, so every stage, schema key and policy is a literal below. In the
    /// schema dictionaries, a string value describes a scalar field and a string array describes a
    /// list field by its item shape. diagnosis_order instead lists its two values in order. A
    /// nested dictionary describes an object. local_unit_count_by_anchor_type gives integer 0 for
    /// each of the four anchor types named in LocalSemanticUnitSchema's anchor_type.
    /// </summary>
    internal static SemanticFusionContract BuildSemanticFusionContract()
    {
        // Fields refer to each other by name, so renaming one means updating its mentions.
        // AssertionSchema's semantic_type takes a SemanticTypes Name, and
        // LocalSemanticUnitSchema's primary_view takes a RetrievalViews Id. Its fact_bundle points
        // at BrepFactBundleSchema. EvidenceStatusValues repeats the five values used by
        // AssertionSchema's status and BrepFactBundleSchema's evidence_status. Pipeline holds
        // fifteen stage texts in the same order as their "Stage n" numbers. Later stages name
        // products of earlier ones, such as PartImagePlan, ComponentContextImagePlan and
        // LocalSemanticUnit, so reordering stages means renumbering the text and rechecking those
        // references. RetrievalViews Name and Focus texts are Chinese and are stored as written.
        return new SemanticFusionContract
        {
            Schema = "mechanical_semantic_fusion_contract_v2",
            Pipeline = new List<string>
            {
                "Stage 1: extract assembly B-rep once. For an assembly, every component's B-rep facts must come from its assembly component instance, including assembly transforms and contacts.",
                "Stage 2: build ComponentEvidencePackages. Keep each component's faces, features, contacts, and planned images separated by SolidWorks instance name and file path.",
                "Stage 3: export baseline assembly images, component highlight images, component part-file images, physical-interface/contact highlight images, and internal component group context images. Section images are disabled.",
                "Stage 4: VLM analyzes physical-interface/contact highlight images together with B-rep contacts, SolidWorks mates, adjacent component context, and component function profiles. Export standalone per-interface contact function descriptions under diagnostic_context/interface_function_descriptions.json.",
                "Stage 5: AI first builds assembly functional context: infer each component's role in the assembly from SolidWorks mates, B-rep face contacts, physical-interface image conclusions, coaxial/flush/parallel relations, component positions, and images. Each component-function conclusion must preserve the part-to-part mating/contact relations that support it.",
                "Stage 6: AI then diagnoses assembly-level issues: contacts, fits, locating, disassembly, interference, accessibility, support, sealing, lubrication, and motion relations.",
                "Stage 7: for every component with review_scope=part_design_required, export or use its part-file images according to PartImagePlan, but do not re-extract or mix part B-rep. Diagnose part-design issues using the assembly-derived component B-rep subset plus that component's images and the inherited assembly functional context for that component.",
                "Stage 8: components with review_scope=assembly_context_only are standard or purchased context, including bearings, fasteners, motors, servos, reducers, and gearboxes. Do not run nonstandard part-structure taboo checks on them unless the task is standard-part selection/calculation; keep them as identified purchased components, occlusion blockers, contact boundaries, and assembly-function context.",
                "Stage 9: for geometrically internal nonstandard components, use ComponentContextImagePlan internal groups. These groups are generated before AI function understanding by six-axis BBox occlusion analysis and contact/mate relation expansion; context images hide only detected blockers, preserve direct contact/mate neighbors, and leave unrelated non-blockers unchanged.",
                "Stage 10: AI generates a knowledge-blind global mechanical semantic graph: parts, feature groups, contacts, fits, surface roles, manufacturing candidates, function candidates, component_function_profiles, interface_function_profiles, and uncertainty. Always preserve SolidWorks component names and file names.",
                "Stage 11: AI generates LocalSemanticUnit objects from the global semantic graph. Split units by coverage anchors: part, feature, interface, and functional_group. Every part-level or feature-level unit for an assembly component must carry the inherited assembly_function_context for that component in fact_bundle.",
                "Stage 12: AI writes semantic_coverage_audit to prove which part/design components, feature anchors, interface relations, and functional groups are covered or intentionally excluded.",
                "Stage 13: retrieve knowledge rules by LocalSemanticUnit.primary_view/secondary_views and retrieval_sentence. Do not attach rule ids before retrieval.",
                "Stage 14: load detailed verification_rule only for retrieved candidates and judge with LocalSemanticUnit.fact_bundle plus global semantic graph evidence.",
                "Stage 15: if a candidate rule cannot be verified because extractable facts are missing, request additional standard/context images or computed B-rep checks instead of guessing."
            },
            FeatureTypes = new List<string>
            {
                "hole_feature",
                "hole_group",
                "main_axis_cylindrical_surface_group",
                "cylindrical_surface_group",
                "planar_pad_step_or_face_candidate",
                "assembly_contact_feature"
            },
            SemanticTypes = new List<SemanticTypeSpec>
            {
                new()
                {
                    // SemanticTypes holds six SemanticTypeSpec entries. Each Name is a value that
                    // AssertionSchema's semantic_type can take, AppliesTo states the scope the
                    // type describes, and TypicalTargets lists what it usually attaches to. The
                    // first five types take their targets from FeatureTypes plus "component".
                    // risk_semantic instead lists candidate labels such as
                    // hole_entry_risk_candidate, which are not FeatureTypes entries. Its Purpose
                    // text limits it to uncertainty or candidates without final judgement. This
                    // matches the neutral wording required by AssertionSchema's statement field
                    // and by RetrievalPolicy, so a new type meant to judge faults would conflict
                    // with those texts.
                    Name = "part_identity",
                    AppliesTo = "part_or_component",
                    Purpose = "Identify likely part class and role, such as housing, shell, cover, bracket, sleeve, shaft, or support.",
                    TypicalTargets = new List<string> { "component" }
                },
                new()
                {
                    Name = "structural_semantic",
                    AppliesTo = "feature",
                    Purpose = "Describe what the feature physically is: hole group, internal cylindrical seat, shell wall, boss, pad, step, rib, cavity, groove, datum face.",
                    TypicalTargets = new List<string> { "hole_group", "cylindrical_surface_group", "planar_pad_step_or_face_candidate" }
                },
                new()
                {
                    Name = "functional_semantic",
                    AppliesTo = "feature_or_relation",
                    Purpose = "Describe likely mechanical function: locating, supporting, fastening, bearing/hinge seating, sealing, guiding, avoiding, accessing, or assembly positioning.",
                    TypicalTargets = new List<string> { "hole_group", "main_axis_cylindrical_surface_group", "assembly_contact_feature" }
                },
                new()
                {
                    Name = "manufacturing_semantic",
                    AppliesTo = "feature",
                    Purpose = "Describe manufacturing interpretation: machined face candidate, unmachined candidate, drilling entry check, internal surface machining, multi-setup candidate, tool access candidate.",
                    TypicalTargets = new List<string> { "hole_group", "main_axis_cylindrical_surface_group", "planar_pad_step_or_face_candidate" }
                },
                new()
                {
                    Name = "assembly_semantic",
                    AppliesTo = "feature_or_component_relation",
                    Purpose = "Describe contact, fit, coaxiality, locating, support, clearance, disassembly path, or external accessibility.",
                    TypicalTargets = new List<string> { "assembly_contact_feature", "hole_group", "cylindrical_surface_group" }
                },
                new()
                {
                    Name = "risk_semantic",
                    AppliesTo = "feature_or_local_subgraph",
                    Purpose = "Describe possible design/manufacturing risk only as an uncertainty or candidate, without final judgement.",
                    TypicalTargets = new List<string>
                    {
                        "internal_surface_machining_candidate",
                        "hole_entry_risk_candidate",
                        "tool_access_blocked_candidate",
                        "multi_setup_candidate"
                    }
                }
            },
            RetrievalViews = new List<RetrievalViewSpec>
            {
                new() { Id = "system_function_condition", Name = "整机功能与使用条件视角", Focus = "整体功能、工况、输入输出、总体布局和方案约束。" },
                new() { Id = "part_local_shape", Name = "零件局部形状视角", Focus = "局部几何、壁厚、圆角、倒角、开口、尖角和复杂区域。" },
                new() { Id = "surface_role_boundary", Name = "表面角色与边界视角", Focus = "加工面、非加工面、接触面、定位面、密封面和边界分离。" },
                new() { Id = "feature_pattern", Name = "孔槽凸台筋板等特征视角", Focus = "孔、槽、凸台、凹台、筋板、台阶、止口和沟槽等特征组合。" },
                new() { Id = "assembly_contact_fit", Name = "装配接触与配合视角", Focus = "零件之间的接触、配合、间隙、同轴、支承和相对位置。" },
                new() { Id = "locating_limit_datum", Name = "定位限位与基准视角", Focus = "定位、限位、基准、测量基面、对中面、装夹面和自由度约束。" },
                new() { Id = "disassembly_maintenance_access", Name = "拆装维修与可达性视角", Focus = "装配路径、拆卸方向、工具伸入空间、外部可达性和遮挡。" },
                new() { Id = "tool_path_access", Name = "刀具路径与加工可达性视角", Focus = "进刀、退刀、钻削入口、封闭槽、深腔、遮挡壁、刀具半径和加工振动。" },
                new() { Id = "operation_process_economy", Name = "加工工序与工艺经济性视角", Focus = "一次走刀、批量加工、换刀数量、多次装夹、组合加工和工序合并。" },
                new() { Id = "blank_forming_material", Name = "毛坯成形与材料工艺视角", Focus = "铸造、锻造、焊接、冲压、机加工毛坯、成形误差和余量。" },
                new() { Id = "load_strength_stiffness", Name = "载荷强度刚度与应力视角", Focus = "受力路径、强度、刚度、疲劳、应力集中、薄弱截面和变形。" },
                new() { Id = "motion_interference_dof", Name = "运动关系干涉与自由度视角", Focus = "运动副、自由度、相对运动、碰撞、干涉、行程和运动空间。" },
                new() { Id = "transmission_standard_parameters", Name = "传动关系与标准件参数视角", Focus = "轴承、齿轮、联轴器、键、螺栓、弹簧等标准件或传动件参数。" },
                new() { Id = "lubrication_sealing_flow", Name = "润滑密封排水排气与流动路径视角", Focus = "润滑路径、油孔、油槽、密封面、排水、排气、泄漏和流体通道。" },
                new() { Id = "operation_safety_environment", Name = "操作安全环境与维护视角", Focus = "操作空间、防护、人机、散热、腐蚀、噪声、清理和维护。" },
                new() { Id = "drawing_annotation_requirement", Name = "图纸标注尺寸公差与技术要求视角", Focus = "尺寸链、公差、形位公差、粗糙度、技术要求和图纸一致性。" }
            },
            GlobalMechanicalSemanticGraphSchema = new Dictionary<string, object?>
            {
                ["parts"] = new[] { "part id, solidworks_instance_name, component_file_name, component_path, category, review_scope, inferred_role, material or blank candidate, confidence, evidence refs" },
                ["features"] = new[] { "feature id/type/owner part/face refs/geometry summary/possible functions/possible process roles" },
                ["relations"] = new[] { "contact/fit/coaxial/adjacent/flush/blocked/access/path/located_by/supports relations with evidence" },
                ["surface_roles"] = new[] { "machined candidate, unmachined candidate, contact surface, datum candidate, sealing surface, exterior/interior side" },
                ["component_function_profiles"] = new[] { "one profile per component: whole-component purpose only, solidworks instance, assembly role, function inputs/outputs, supported or supporting components, load/motion/sealing/locating responsibilities, related interface ids, confidence, evidence refs; do not place per-contact function conclusions here" },
                ["interface_function_profiles"] = new[] { "one profile per physical interface location: relation/contact ids, participating faces/components, B-rep contact type, locating/supporting/sealing/guiding/fastening/motion limiting/load transfer function, relative motion intent, axial/circumferential/radial constraint responsibilities, confidence, evidence refs; do not repeat the whole-component purpose" },
                ["connection_assessments"] = new[] { "one assessment per physical interface: intended fixed/sliding/rotating relation, torque/load transfer, disassembly intent, observed fastener/key/spline/weld/adhesive/clamp/shoulder/retaining-ring evidence, other positive-retention status, interference-fit necessity candidate, reasoning, confidence, alternatives and missing facts" },
                ["interface_drawing_requirements"] = new[] { "one requirement profile per physical interface: fit intent/category without inventing an exact ISO fit, tolerance-critical dimensions, geometric-tolerance intent, surface-finish intent for each participating face, drawing requirement confidence and evidence refs" },
                ["uncertainties"] = new[] { "facts that cannot be inferred reliably and suggested extraction/check" },
                ["component_evidence_packages"] = new[] { "one package per SolidWorks component instance; assembly-derived B-rep refs and matching image plan refs must not be mixed across components" },
                ["diagnosis_order"] = new[] { "assembly_level_first", "nonstandard_part_design_second" },
                ["evidence_refs"] = new[] { "B-rep feature ids, face refs, image names, component context image names" }
            },
            AssertionSchema = new Dictionary<string, object?>
            {
                ["semantic_id"] = "stable id, such as manufacturing_semantic_1",
                ["semantic_type"] = "one of SemanticTypes.Name",
                ["target_feature_ids"] = new[] { "FeatureGraph feature ids" },
                ["statement"] = "short neutral mechanical semantic statement, not a final fault judgement",
                ["image_evidence"] = new[] { "view/image path plus what is seen" },
                ["image_evidence_names"] = new[] { "exact image names or plan ids used by this semantic assertion" },
                ["brep_evidence"] = new[] { "feature ids, face refs, measured radius/axis/area/contact facts" },
                ["confidence"] = "0.0-1.0",
                ["status"] = "confirmed | likely | candidate | uncertain | contradicted",
                ["missing_checks"] = new[] { "computed B-rep checks or visual checks still needed" }
            },
            LocalSemanticUnitSchema = new Dictionary<string, object?>
            {
                ["local_id"] = "stable id, such as local_001",
                ["anchor_type"] = "part | feature | interface | functional_group",
                ["anchor_id"] = "component id, feature id, contact/mate relation id, or internal/component group id",
                ["primary_view"] = "one RetrievalViews.Id",
                ["secondary_views"] = new[] { "optional RetrievalViews.Id values" },
                ["retrieval_sentence"] = "one neutral fact sentence for retrieval; no rule id, no should/violate/fault wording",
                ["image_evidence_names"] = new[] { "exact component context, component highlight, or part image names that support this local unit" },
                ["image_observations"] = new[] { "image_name/observation/supports/confidence records" },
                ["fact_bundle"] = "BrepFactBundleSchema",
                ["source_semantic_ids"] = new[] { "global semantic assertion ids used to create this unit" },
                ["dedup_key"] = "primary_view + anchor id + core relation signature"
            },
            CoverageAuditSchema = new Dictionary<string, object?>
            {
                ["covered_part_component_ids"] = new[] { "part_design_required component instance ids with at least one part-level local unit" },
                ["covered_feature_anchor_ids"] = new[] { "hole/hole_group/slot/boss/rib/step/shaft/sleeve/pad/thin_wall/machining/locating/contact face anchors covered by feature-level units" },
                ["covered_interface_relation_ids"] = new[] { "contact, fit, coaxial, mate, support, locating, motion, clearance, or accessibility relation ids covered by interface-level units" },
                ["covered_functional_group_ids"] = new[] { "internal component group or mechanism group ids covered by functional_group units" },
                ["uncovered_candidate_anchors"] = new[] { "anchor_type/anchor_id/reason_not_covered records for intentionally excluded candidates" },
                ["local_unit_count_by_anchor_type"] = new Dictionary<string, object?>
                {
                    ["part"] = 0,
                    ["feature"] = 0,
                    ["interface"] = 0,
                    ["functional_group"] = 0
                }
            },
            BrepFactBundleSchema = new Dictionary<string, object?>
            {
                ["anchor"] = new Dictionary<string, object?>
                {
                    ["kind"] = "part | feature | face_group | relation | assembly_region",
                    ["id"] = "feature/face/relation id",
                    ["solidworks_name"] = "real component or feature owner name when available",
                    ["component_file_name"] = "real component file name when available",
                    ["inferred_role"] = "AI role label such as lower support seat or side bracket, never replacing the real name"
                },
                ["related_parts"] = new[] { "solidworks instance names, file names, paths, and inferred role candidates" },
                ["related_features"] = new[] { "feature ids and role candidates" },
                ["known_relations"] = new[] { "relation type, a, b, confidence, evidence refs" },
                ["assembly_function_context"] = new[] { "required for assembly part/feature units: component assembly role, inherited functional requirements, related interface_function_profile ids, supporting SolidWorks mate ids, B-rep contact ids, coaxial/flush/parallel relation facts, functional contact/mate face refs, related components, and confidence" },
                ["brep_facts"] = new[] { "type/source_ref/value/unit/confidence, e.g. radius_mm, area_mm2, axis, bbox_mm, adjacency, contact_candidate, distance_mm, angle_deg, thickness_mm, clearance_mm" },
                ["image_evidence_names"] = new[] { "exact image names or image plan ids supporting this fact bundle" },
                ["image_observations"] = new[] { "image_name/observation/supports/confidence records used for later image reload" },
                ["image_facts"] = new[] { "view/observation/confidence, e.g. internal side, blocked by wall, likely cover mounting region" },
                ["missing_facts"] = new[] { "fact/why_needed/suggested_extraction, used to trigger second-pass extraction" },
                ["confidence"] = "0.0-1.0",
                ["evidence_status"] = "confirmed | likely | candidate | uncertain | contradicted"
            },
            EvidenceStatusValues = new List<string>
            {
                "confirmed",
                "likely",
                "candidate",
                "uncertain",
                "contradicted"
            },
            ConfidencePolicy = new List<string>
            {
                "Use confirmed only when image and B-rep evidence agree or the fact is directly measured.",
                "Use likely when one evidence channel is strong and the other does not contradict it.",
                "Use mechanical_common_sense_inference when B-rep, mates, contacts, and images do not directly state a function/process/property, but mechanical design knowledge can answer whether this kind of part or structure should normally have it.",
                "Use candidate when the feature pattern is plausible but function, process intent, or local relation is missing.",
                "Use uncertain when image and B-rep evidence cannot be aligned.",
                "Use contradicted when a visual interpretation is not supported by corresponding B-rep feature facts."
            },
            DedupPolicy = new List<string>
            {
                "Merge local units with the same primary_view, same anchor id, and same core relation signature.",
                "If two units only differ by wording, keep the one with more concrete B-rep facts and merge evidence/missing_facts.",
                "Do not create separate biased units such as risk/boundary/fault for the same anchor and view before retrieval; keep one neutral fact unit.",
                "The same anchor may appear in multiple views only when the retrieval purpose differs, such as surface boundary vs tool access.",
                "Never remove uncertainty or missing facts during deduplication."
            },
            RetrievalPolicy = new List<string>
            {
                "Model-side semantic generation is knowledge-blind: no detailed rule store, no rule ids, no final fault words.",
                "Use SolidWorks component names/file names as primary names. Put AI inferred functional names in parentheses or inferred_role fields only.",
                "For assembly input, generate local units for assembly relations and for each nonstandard component with review_scope=part_design_required.",
                "For assembly input, always infer component_function_profiles and interface_function_profiles before part-design local units. Part-level and feature-level local units must inherit the component's assembly role and functional face/interface roles in fact_bundle.assembly_function_context.",
                "Keep whole-component purpose, physical-interface function, and connection-method assessment in separate records. They may reference each other by stable ids but must not copy conclusions across layers.",
                "A B-rep contact proves geometric adjacency only. It does not prove clearance, transition, or interference fit and does not prove that the pair is positively retained.",
                "For every cylindrical or load-transferring contact, inspect the whole assembly for alternative retention or torque-transfer mechanisms: screws/bolts, keys/splines, pins, shoulders, retaining rings, clamps, welds, adhesives and connected intermediate parts. Record observed, not_observed and unknown separately.",
                "Consider interference fit only after deciding whether relative motion is prohibited, whether disassembly is intended, what loads must transfer, and whether another positive-retention mechanism exists. No observed mechanism is not proof of absence; keep missing evidence explicit.",
                "Infer fit category and surface-finish intent from interface function and connection method, but do not invent an exact tolerance designation or Ra value without a retrieved standard/knowledge rule. Exact drawing values are judged downstream against the knowledge base.",
                "When inferring whole-assembly function, explicitly use part-to-part mating relations: SolidWorks mates, B-rep contacts, coaxial cylindrical relations, planar contacts, support/locating faces, and relative positions. Do not infer a component function from its name or image alone when mating/contact evidence is available.",
                "When diagnosing a component as a part inside an assembly, do not treat it as an isolated unknown part. Use its assembly_function_context to decide whether its faces/features are locating, supporting, sealing, guiding, fastening, bearing, load-carrying, motion-limiting, or access-related.",
                "Do not run part-structure taboo checks on standard or purchased components with review_scope=assembly_context_only; use them only for mating context, occlusion/boundary context, purchased-component identification, or standard-part selection/calculation checks.",
                "Motors, servos, reducers, gearboxes, and gear motors are purchased components by default. Identify them and preserve their assembly function, but do not create part-design local units for their internal structure.",
                "Use ComponentContextImagePlan images as reusable internal component group evidence. These groups are geometry-derived, not AI functional group guesses.",
                "Do not treat missing semantic labels as final missing information. If an attribute/function/process is not directly extractable from B-rep, contacts, mates, or images, perform mechanical_common_sense_inference before marking it unsupported.",
                "Create local units by coverage anchors: every part_design_required component instance gets at least one part-level unit; supported local features get feature-level units; contacts/mates/fits/coaxial/support/locating/motion/accessibility relations get interface-level units; geometry-derived internal/component groups get functional_group units when group evidence matters.",
                "Do not collapse separate physical locations into one generic local unit. Merge only repeated equivalent anchors with the same owner, role, dimensions, relation signature, primary_view, and evidence.",
                "Write semantic_coverage_audit and list uncovered_candidate_anchors instead of silently omitting supported parts/features/interfaces/groups.",
                "Use LocalSemanticUnit.retrieval_sentence as the main query and primary_view/secondary_views as filters or weights.",
                "The retrieval index returns rule_id only; the detailed verification rule is loaded after retrieval.",
                "Final judgement must cite fact_bundle items and verification_rule.required_model_facts.",
                "If a likely candidate lacks required extractable facts, issue a second-pass extraction request rather than guessing."
            }
        };
    }

    /// <summary>
    /// Picks up to four planar faces that could be where a hole opens, ranked first by distance
    /// along the hole axis and then by straight-line distance from the hole center. The hole must
    /// have at least three values in both Axis and CenterMm, and a plane must have at least three
    /// in Normal; planes with shorter normals are skipped. Only planes whose normal lies within the
    /// 0.85 alignment threshold can appear. The result is a new list, and it is empty when the hole
    /// data is too short, when planes is empty or when no plane passes the threshold.
    /// </summary>
    internal static List<AssemblyFaceEvidence> FindEntryFaceCandidates(
        AssemblyFaceEvidence hole,
        List<AssemblyFaceEvidence> planes)
    {
        // The guard returns before Vec.Normalize or any dot product sees the hole, so a hole
        // without usable axis or center data yields no candidates. A caller gets the same empty
        // list whether the hole data was too short or no plane was aligned, so the two cases
        // cannot be told apart from the result alone. Only lengths are checked here. Axis values
        // that are zero or otherwise degenerate pass this guard and reach Normalize unchanged.
        if (hole.Axis.Length < 3 || hole.CenterMm.Length < 3)
        {
            // A new empty list is returned on each such call rather than a shared instance. A
            // caller that adds to the returned list therefore cannot affect the results of other
            // calls.
            return new List<AssemblyFaceEvidence>();
        }

        // The axis is normalized once before the query, and each plane normal is normalized inside
        // it. Parallel therefore reflects direction rather than vector length, so the fixed 0.85
        // threshold holds whatever scale the vectors carry. Projecting the center offset on this
        // same axis makes AxialDistance the separation along the hole axis, in CenterMm units.
        // Math.Abs drops the sign in both places. A plane facing either way along the axis passes,
        // and planes on either side of the hole center are ranked alike.
        var axis = Vec.Normalize(hole.Axis);
        // Worked case: axis (0,0,2) becomes (0,0,1). A plane with normal (0,0.6,0.8) scores
        // Parallel 0.8 and is dropped, while one with normal (0,0,-1) scores 1 and stays. If that
        // plane's center lies (3,4,10) from the hole center, AxialDistance is 10 and
        // CenterDistance is the square root of 125, about 11.18. Because axial distance sorts
        // first, a face 2 units along the axis but 50 off to the side outranks one 5 along and on
        // the axis. CenterDistance only breaks equal axial distances, and LINQ's stable ordering
        // keeps input order for full ties.
        return planes
            .Where(p => p.Normal.Length >= 3)
            .Select(p => new
            {
                Face = p,
                Parallel = Math.Abs(Vec.Dot(axis, Vec.Normalize(p.Normal))),
                AxialDistance = Math.Abs(Vec.Dot(Vec.Sub(p.CenterMm, hole.CenterMm), axis)),
                CenterDistance = Vec.Norm(Vec.Sub(p.CenterMm, hole.CenterMm))
            })
            .Where(x => x.Parallel >= 0.85)
            .OrderBy(x => x.AxialDistance)
            .ThenBy(x => x.CenterDistance)
            .Take(4)
            .Select(x => x.Face)
            .ToList();
    }

    /// <summary>
    /// Builds a reference from the owning component's name and the face index, with no escaping or
    /// validation. For example, ComponentName "Bracket-1" and FaceIndex 12 give
    /// "Bracket-1:face#12". The string is only as distinct as that name and index pair: two faces
    /// from components with the same name and index produce the same reference. Anything that
    /// parses it back must also cope with component names that themselves contain a colon.
    /// </summary>
    internal static string FaceRef(AssemblyFaceEvidence face) => $"{face.ComponentName}:face#{face.FaceIndex}";
}
