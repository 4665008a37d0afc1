-- The import service's database (PostgreSQL). Loaded by setup.sh; can be loaded again without losing data.
SET client_min_messages = warning;
CREATE SCHEMA IF NOT EXISTS dbo;
SET search_path = dbo;

CREATE TABLE IF NOT EXISTS codingScheme (codingSchemeName text PRIMARY KEY, codingSchemeId text, language text);
CREATE TABLE IF NOT EXISTS codingSchemeMultiAttributes (codingSchemeName text, attributeName text, attributeValue text);
CREATE TABLE IF NOT EXISTS concept (codingSchemeName text, conceptCode text, conceptDescription text, PRIMARY KEY (codingSchemeName, conceptCode));
-- sourceCode has the relation relationName to targetCode (a parent hasSubtype its child)
CREATE TABLE IF NOT EXISTS conceptRelation (codingSchemeName text, relationName text, sourceCode text, targetCode text);
CREATE TABLE IF NOT EXISTS conceptProperty (codingSchemeName text, conceptCode text, propertyName text, propertyValue text);

-- filled by the service for each file, read and emptied by EXEC_INSERT_VS_SCRIPT and EXEC_INSERT_CM_SCRIPT
CREATE TABLE IF NOT EXISTS VSTemp (VocabularyDomainName text, appliesInContext text, valueSetId text, valueSetName text,
    codingSchemeName text, IncludeValueSet text, referencesConceptCode text, RelationName text, Status text, allCodes text,
    IncludeReferencedCode text, DirectChildrenOnly text, LeafOnly text, PK_STRING text);
CREATE TABLE IF NOT EXISTS TempMapping (mapname text, description text, fromcodesystem text, tocodesystem text, fromcodesystemversion text,
    tocodesystemversion text, fromconceptcode text, toconceptcode text, quality text, status text, pk_string text);

CREATE TABLE IF NOT EXISTS valueSet (valueSetId text PRIMARY KEY, valueSetName text, vocabularyDomainName text, appliesInContext text, status text);
-- the flags are NULL where the file left them empty
CREATE TABLE IF NOT EXISTS valueSetEntry (valueSetId text, codingSchemeName text, includeValueSet text, referencesConceptCode text,
    relationName text, allCodes boolean, includeReferencedCode boolean, directChildrenOnly boolean, leafOnly boolean);
CREATE TABLE IF NOT EXISTS valueSetExpansion (valueSetId text, rowId int, codingSchemeName text, conceptCode text);
CREATE TABLE IF NOT EXISTS codeMap (mapName text PRIMARY KEY, description text, fromCodeSystem text, toCodeSystem text,
    fromCodeSystemVersion text, toCodeSystemVersion text, status text);
CREATE TABLE IF NOT EXISTS codeMapEntry (mapName text, fromConceptCode text, toConceptCode text, quality text, status text,
    PRIMARY KEY (mapName, fromConceptCode, toConceptCode));

CREATE OR REPLACE FUNCTION regexmatch(pattern text, input text) RETURNS int LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN input ~ pattern THEN 1 ELSE 0 END $$;

-- true for true, 1, yes or y in any case; NULL when empty
CREATE OR REPLACE FUNCTION flag(value text) RETURNS boolean LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN coalesce(trim(value), '') = '' THEN NULL ELSE lower(trim(value)) IN ('true', '1', 'yes', 'y') END $$;

-- Stores the coding schemes of dbo.CSTemp, which the service makes anew for each file: the columns
-- codingschemeid, codingschemename, language, conceptcode and conceptdescription, "rel:<name>" columns
-- (a code that has the relation <name> to the row's concept) and property columns.
CREATE OR REPLACE FUNCTION exec_insert_cs_script()
RETURNS TABLE (pk_log int, log_type text, operation text, file text, log_message text) LANGUAGE plpgsql AS $$
DECLARE
    s record;
    op text;
    n int := 0;
    k int;
BEGIN
    -- the columns of CSTemp differ from file to file: each row as JSON, rn its row in the sheet
    EXECUTE 'CREATE TEMP TABLE cs_file ON COMMIT DROP AS SELECT row_number() OVER () + 1 AS rn, to_jsonb(t) AS j FROM dbo.cstemp t';
    CREATE TEMP TABLE cs_rows ON COMMIT DROP AS
        SELECT f.rn, f.j, nullif(trim(f.j->>'codingschemeid'), '') AS id, nullif(trim(f.j->>'codingschemename'), '') AS scheme,
            nullif(trim(f.j->>'language'), '') AS language, nullif(trim(f.j->>'conceptcode'), '') AS code,
            nullif(trim(f.j->>'conceptdescription'), '') AS description
        FROM cs_file f WHERE EXISTS (SELECT 1 FROM jsonb_each_text(f.j) e WHERE trim(e.value) <> '');

    RETURN QUERY SELECT (row_number() OVER ())::int, 'FATAL ERROR', 'Insert Check', 'Coding Scheme', x.message FROM (
        SELECT 'Row ' || r.rn || ': CodingSchemeName and ConceptCode are required'
            FROM cs_rows r WHERE r.scheme IS NULL OR r.code IS NULL
        UNION ALL
        SELECT 'CodingSchemeID ' || r.id || ' stands under several names: ' || string_agg(DISTINCT r.scheme, ', ')
            FROM cs_rows r WHERE r.id IS NOT NULL GROUP BY r.id HAVING count(DISTINCT r.scheme) > 1
        UNION ALL
        SELECT format('Row %s: %s in column %s is no concept of coding scheme %s', r.rn, trim(e.value), e.key, r.scheme)
            FROM cs_rows r, jsonb_each_text(r.j) e
            WHERE e.key LIKE 'rel:%' AND trim(e.value) <> ''
              AND NOT EXISTS (SELECT 1 FROM cs_rows o WHERE o.scheme = r.scheme AND o.code = trim(e.value))
              AND NOT EXISTS (SELECT 1 FROM concept c WHERE c.codingSchemeName = r.scheme AND c.conceptCode = trim(e.value))) x(message);
    IF FOUND THEN
        RETURN;
    END IF;

    FOR s IN SELECT r.scheme, min(r.id) AS id, min(r.language) AS language FROM cs_rows r GROUP BY r.scheme ORDER BY min(r.rn) LOOP
        op := CASE WHEN EXISTS (SELECT 1 FROM codingScheme c WHERE c.codingSchemeName = s.scheme) THEN 'update' ELSE 'create' END;
        DELETE FROM conceptProperty c WHERE c.codingSchemeName = s.scheme;
        DELETE FROM conceptRelation c WHERE c.codingSchemeName = s.scheme;
        DELETE FROM concept c WHERE c.codingSchemeName = s.scheme;
        DELETE FROM codingSchemeMultiAttributes c WHERE c.codingSchemeName = s.scheme;
        DELETE FROM codingScheme c WHERE c.codingSchemeName = s.scheme;

        INSERT INTO codingScheme VALUES (s.scheme, s.id, s.language);
        INSERT INTO codingSchemeMultiAttributes VALUES (s.scheme, 'localName', s.id);
        INSERT INTO concept SELECT s.scheme, r.code, max(r.description) FROM cs_rows r WHERE r.scheme = s.scheme GROUP BY r.code;
        INSERT INTO conceptRelation SELECT DISTINCT s.scheme, substr(e.key, 5), trim(e.value), r.code
            FROM cs_rows r, jsonb_each_text(r.j) e WHERE r.scheme = s.scheme AND e.key LIKE 'rel:%' AND trim(e.value) <> '';
        INSERT INTO conceptProperty SELECT DISTINCT s.scheme, r.code, e.key, trim(e.value)
            FROM cs_rows r, jsonb_each_text(r.j) e
            WHERE r.scheme = s.scheme AND e.key NOT LIKE 'rel:%' AND trim(e.value) <> ''
              AND e.key NOT IN ('codingschemeid', 'codingschemename', 'language', 'conceptcode', 'conceptdescription');

        RETURN QUERY SELECT n + 1, 'INFO', op, 'Coding Scheme', format('Coding scheme %s (%s) stored: %s concepts, %s relations, %s properties',
            s.scheme, s.id, (SELECT count(*) FROM concept c WHERE c.codingSchemeName = s.scheme),
            (SELECT count(*) FROM conceptRelation c WHERE c.codingSchemeName = s.scheme),
            (SELECT count(*) FROM conceptProperty c WHERE c.codingSchemeName = s.scheme));
        RETURN QUERY SELECT n + 2, 'NOTIFY', op, 'Coding Scheme', s.id;
        n := n + 2;
        -- the stored value sets that take codes of an updated scheme are updated too
        RETURN QUERY SELECT (n + row_number() OVER ())::int, 'NOTIFY', 'update', 'Value Set', v.valueSetId
            FROM (SELECT DISTINCT e.valueSetId FROM valueSetEntry e WHERE e.codingSchemeName = s.scheme AND op = 'update') v;
        GET DIAGNOSTICS k = ROW_COUNT;
        n := n + k;
    END LOOP;
END $$;

-- Stores the value sets of the VSTemp rows of one file: one entry a row.
CREATE OR REPLACE FUNCTION exec_insert_vs_script("PK_STRING" text)
RETURNS TABLE (pk_log int, log_type text, operation text, file text, log_message text) LANGUAGE plpgsql AS $$
DECLARE
    s record;
    op text;
    n int := 0;
BEGIN
    CREATE TEMP TABLE vs_rows ON COMMIT DROP AS
        SELECT row_number() OVER () AS rn, nullif(trim(t.valueSetId), '') AS id, nullif(trim(t.valueSetName), '') AS name,
            nullif(trim(t.VocabularyDomainName), '') AS domain, nullif(trim(t.appliesInContext), '') AS context,
            nullif(trim(t.Status), '') AS status, nullif(trim(t.codingSchemeName), '') AS scheme,
            nullif(trim(t.IncludeValueSet), '') AS included, nullif(trim(t.referencesConceptCode), '') AS code,
            nullif(trim(t.RelationName), '') AS relation, flag(t.allCodes) AS allcodes, flag(t.IncludeReferencedCode) AS includecode,
            flag(t.DirectChildrenOnly) AS directonly, flag(t.LeafOnly) AS leafonly
        FROM VSTemp t WHERE t.PK_STRING = "PK_STRING";
    DELETE FROM VSTemp t WHERE t.PK_STRING = "PK_STRING";

    RETURN QUERY SELECT (row_number() OVER ())::int, 'FATAL ERROR', 'Insert Check', 'Value Set', x.message FROM (
        SELECT 'Entry ' || r.rn || ': valueSetId and valueSetName are required' FROM vs_rows r WHERE r.id IS NULL OR r.name IS NULL
        UNION ALL
        SELECT format('Entry %s of value set %s: codingSchemeName or IncludeValueSet is required', r.rn, r.id)
            FROM vs_rows r WHERE r.scheme IS NULL AND r.included IS NULL
        UNION ALL
        SELECT format('Coding scheme %s of value set %s is not stored', r.scheme, r.id)
            FROM vs_rows r WHERE r.scheme IS NOT NULL AND NOT EXISTS (SELECT 1 FROM codingScheme c WHERE c.codingSchemeName = r.scheme)
        UNION ALL
        SELECT format('%s of value set %s is no concept of coding scheme %s', r.code, r.id, r.scheme)
            FROM vs_rows r WHERE r.code IS NOT NULL AND EXISTS (SELECT 1 FROM codingScheme c WHERE c.codingSchemeName = r.scheme)
              AND NOT EXISTS (SELECT 1 FROM concept c WHERE c.codingSchemeName = r.scheme AND c.conceptCode = r.code)
        UNION ALL
        SELECT format('Value set %s included by %s is neither stored nor in the file', r.included, r.id)
            FROM vs_rows r WHERE r.included IS NOT NULL AND NOT EXISTS (SELECT 1 FROM valueSet v WHERE v.valueSetId = r.included)
              AND NOT EXISTS (SELECT 1 FROM vs_rows o WHERE o.id = r.included)) x(message);
    IF FOUND THEN
        RETURN;
    END IF;

    FOR s IN SELECT r.id, min(r.name) AS name, min(r.domain) AS domain, min(r.context) AS context, min(r.status) AS status, count(*) AS entries
            FROM vs_rows r GROUP BY r.id ORDER BY min(r.rn) LOOP
        op := CASE WHEN EXISTS (SELECT 1 FROM valueSet v WHERE v.valueSetId = s.id) THEN 'update' ELSE 'create' END;
        DELETE FROM valueSetEntry v WHERE v.valueSetId = s.id;
        DELETE FROM valueSet v WHERE v.valueSetId = s.id;
        INSERT INTO valueSet VALUES (s.id, s.name, s.domain, s.context, s.status);
        INSERT INTO valueSetEntry SELECT s.id, r.scheme, r.included, r.code, r.relation, r.allcodes, r.includecode, r.directonly, r.leafonly
            FROM vs_rows r WHERE r.id = s.id ORDER BY r.rn;
        RETURN QUERY SELECT n + 1, 'INFO', op, 'Value Set', format('Value set %s (%s) stored: %s entries', s.id, s.name, s.entries);
        RETURN QUERY SELECT n + 2, 'NOTIFY', op, 'Value Set', s.id;
        n := n + 2;
    END LOOP;
END $$;

-- The codes of a value set: per entry the whole coding scheme (allCodes), or referencesConceptCode (unless
-- IncludeReferencedCode is false) and the codes reached from it through RelationName (one step when
-- DirectChildrenOnly, only the leaves when LeafOnly), and the codes of IncludeValueSet.
CREATE OR REPLACE FUNCTION value_set_codes(value_set_id text, seen text[] DEFAULT '{}')
RETURNS TABLE (scheme text, code text) LANGUAGE plpgsql AS $$
DECLARE
    e record;
BEGIN
    FOR e IN SELECT * FROM valueSetEntry v WHERE v.valueSetId = value_set_id LOOP
        IF e.includeValueSet IS NOT NULL AND NOT e.includeValueSet = ANY (seen || value_set_id) THEN
            RETURN QUERY SELECT * FROM value_set_codes(e.includeValueSet, seen || value_set_id);
        END IF;
        IF e.allCodes THEN
            RETURN QUERY SELECT c.codingSchemeName, c.conceptCode FROM concept c WHERE c.codingSchemeName = e.codingSchemeName;
        ELSIF e.referencesConceptCode IS NOT NULL THEN
            IF coalesce(e.includeReferencedCode, true) THEN
                RETURN QUERY SELECT e.codingSchemeName, e.referencesConceptCode;
            END IF;
            RETURN QUERY WITH RECURSIVE reached(target) AS (
                    SELECT r.targetCode FROM conceptRelation r
                    WHERE r.codingSchemeName = e.codingSchemeName AND lower(r.relationName) = lower(e.relationName) AND r.sourceCode = e.referencesConceptCode
                UNION
                    SELECT r.targetCode FROM reached d JOIN conceptRelation r ON r.sourceCode = d.target
                    WHERE r.codingSchemeName = e.codingSchemeName AND lower(r.relationName) = lower(e.relationName) AND NOT coalesce(e.directChildrenOnly, false))
                SELECT e.codingSchemeName, d.target FROM reached d
                WHERE NOT (coalesce(e.leafOnly, false) AND EXISTS (SELECT 1 FROM conceptRelation r WHERE r.codingSchemeName = e.codingSchemeName
                    AND lower(r.relationName) = lower(e.relationName) AND r.sourceCode = d.target));
        END IF;
    END LOOP;
END $$;

-- Replaces the stored expansion of a value set with its codes, each once, row ids counting on from start_id.
CREATE OR REPLACE FUNCTION expand_value_set_in_table(value_set_id text, start_id int) RETURNS void LANGUAGE sql AS $$
    DELETE FROM valueSetExpansion v WHERE v.valueSetId = value_set_id;
    INSERT INTO valueSetExpansion SELECT value_set_id, start_id + row_number() OVER (ORDER BY c.scheme, c.code), c.scheme, c.code
        FROM (SELECT DISTINCT * FROM value_set_codes(value_set_id)) c;
$$;

-- Stores the maps of the TempMapping rows of one file: mapname groups the rows into one map.
CREATE OR REPLACE FUNCTION exec_insert_cm_script("PK_STRING" text)
RETURNS TABLE (pk_log int, log_type text, operation text, file text, log_message text) LANGUAGE plpgsql AS $$
DECLARE
    s record;
    k int;
    n int := 0;
BEGIN
    CREATE TEMP TABLE cm_rows ON COMMIT DROP AS
        SELECT row_number() OVER () AS rn, trim(t.mapname) AS map, nullif(trim(t.description), '') AS description,
            nullif(trim(t.fromcodesystem), '') AS fromsystem, nullif(trim(t.tocodesystem), '') AS tosystem,
            nullif(trim(t.fromcodesystemversion), '') AS fromversion, nullif(trim(t.tocodesystemversion), '') AS toversion,
            nullif(trim(t.fromconceptcode), '') AS fromcode, nullif(trim(t.toconceptcode), '') AS tocode,
            nullif(trim(t.quality), '') AS quality, nullif(trim(t.status), '') AS status
        FROM TempMapping t WHERE t.pk_string = "PK_STRING" AND trim(t.mapname) <> '';
    DELETE FROM TempMapping t WHERE t.pk_string = "PK_STRING";

    -- a code system is a stored scheme by name or id; a map without one in the file keeps the stored one
    CREATE TEMP TABLE cm_maps ON COMMIT DROP AS
        SELECT r.map, max(r.description) AS description, max(r.fromsystem) AS fromsystem, max(r.tosystem) AS tosystem,
            max(r.fromversion) AS fromversion, max(r.toversion) AS toversion, min(r.rn) AS rn,
            max(r.status) FILTER (WHERE num_nonnulls(r.description, r.fromsystem, r.tosystem, r.fromversion, r.toversion, r.fromcode, r.tocode, r.quality) = 0) AS status
        FROM cm_rows r GROUP BY r.map;
    ALTER TABLE cm_maps ADD fromscheme text, ADD toscheme text;
    UPDATE cm_maps m SET
        fromscheme = CASE WHEN m.fromsystem IS NULL THEN (SELECT c.fromCodeSystem FROM codeMap c WHERE c.mapName = m.map)
            ELSE (SELECT c.codingSchemeName FROM codingScheme c WHERE m.fromsystem IN (c.codingSchemeName, c.codingSchemeId) LIMIT 1) END,
        toscheme = CASE WHEN m.tosystem IS NULL THEN (SELECT c.toCodeSystem FROM codeMap c WHERE c.mapName = m.map)
            ELSE (SELECT c.codingSchemeName FROM codingScheme c WHERE m.tosystem IN (c.codingSchemeName, c.codingSchemeId) LIMIT 1) END;
    CREATE TEMP TABLE cm_codes ON COMMIT DROP AS
        SELECT r.map, r.fromcode AS code, m.fromscheme AS scheme, m.fromsystem AS system FROM cm_rows r JOIN cm_maps m USING (map) WHERE r.fromcode IS NOT NULL
        UNION ALL
        SELECT r.map, r.tocode, m.toscheme, m.tosystem FROM cm_rows r JOIN cm_maps m USING (map) WHERE r.tocode IS NOT NULL;

    RETURN QUERY SELECT (row_number() OVER ())::int, 'FATAL ERROR', 'Insert Check', 'Code Mapping', x.message FROM (
        SELECT 'Code system ' || m.fromsystem || ' of map ' || m.map || ' is not stored' FROM cm_maps m WHERE m.fromsystem IS NOT NULL AND m.fromscheme IS NULL
        UNION ALL
        SELECT 'Code system ' || m.tosystem || ' of map ' || m.map || ' is not stored' FROM cm_maps m WHERE m.tosystem IS NOT NULL AND m.toscheme IS NULL
        UNION ALL
        SELECT DISTINCT 'Map ' || c.map || ' has no code systems for its entries' FROM cm_codes c WHERE c.system IS NULL AND c.scheme IS NULL
        UNION ALL
        SELECT c.code || ' of map ' || c.map || ' is no concept of code system ' || c.scheme FROM cm_codes c
            WHERE c.scheme IS NOT NULL AND NOT EXISTS (SELECT 1 FROM concept o WHERE o.codingSchemeName = c.scheme AND o.conceptCode = c.code)) x(message);
    IF FOUND THEN
        RETURN;
    END IF;

    FOR s IN SELECT * FROM cm_maps m ORDER BY m.rn LOOP
        INSERT INTO codeMap VALUES (s.map, s.description, s.fromscheme, s.toscheme, s.fromversion, s.toversion, s.status)
            ON CONFLICT (mapName) DO UPDATE SET description = coalesce(EXCLUDED.description, codeMap.description),
                fromCodeSystem = EXCLUDED.fromCodeSystem, toCodeSystem = EXCLUDED.toCodeSystem,
                fromCodeSystemVersion = coalesce(EXCLUDED.fromCodeSystemVersion, codeMap.fromCodeSystemVersion),
                toCodeSystemVersion = coalesce(EXCLUDED.toCodeSystemVersion, codeMap.toCodeSystemVersion),
                status = coalesce(EXCLUDED.status, codeMap.status);
        INSERT INTO codeMapEntry SELECT DISTINCT ON (r.fromcode, r.tocode) s.map, r.fromcode, r.tocode, r.quality, r.status
            FROM cm_rows r WHERE r.map = s.map AND r.fromcode IS NOT NULL AND r.tocode IS NOT NULL ORDER BY r.fromcode, r.tocode, r.rn DESC
            ON CONFLICT (mapName, fromConceptCode, toConceptCode) DO UPDATE SET quality = EXCLUDED.quality, status = EXCLUDED.status;
        GET DIAGNOSTICS k = ROW_COUNT;
        RETURN QUERY SELECT n + 1, 'INFO', 'Insert', 'Code Mapping', format('Map %s (%s to %s) stored: %s entries added or updated', s.map, s.fromscheme, s.toscheme, k);
        n := n + 1;
    END LOOP;
END $$;
