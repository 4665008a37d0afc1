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

CREATE OR REPLACE FUNCTION regexmatch(pattern text, input text) RETURNS int LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN input ~ pattern THEN 1 ELSE 0 END $$;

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
    EXECUTE 'CREATE TEMP TABLE cs_rows ON COMMIT DROP AS SELECT row_number() OVER () + 1 AS rn, to_jsonb(t) AS j FROM dbo.cstemp t';
    DELETE FROM cs_rows WHERE NOT EXISTS (SELECT 1 FROM jsonb_each_text(j) e WHERE trim(e.value) <> '');
    ALTER TABLE cs_rows ADD id text, ADD scheme text, ADD language text, ADD code text, ADD description text;
    UPDATE cs_rows SET id = nullif(trim(j->>'codingschemeid'), ''), scheme = nullif(trim(j->>'codingschemename'), ''),
        language = nullif(trim(j->>'language'), ''), code = nullif(trim(j->>'conceptcode'), ''),
        description = nullif(trim(j->>'conceptdescription'), '');

    RETURN QUERY SELECT (n + row_number() OVER (ORDER BY rn))::int, 'FATAL ERROR', 'Insert Check', 'Coding Scheme',
            'Row ' || rn || ': CodingSchemeName and ConceptCode are required'
        FROM cs_rows WHERE scheme IS NULL OR code IS NULL;
    GET DIAGNOSTICS k = ROW_COUNT; n := n + k;
    RETURN QUERY SELECT (n + row_number() OVER (ORDER BY r.id))::int, 'FATAL ERROR', 'Insert Check', 'Coding Scheme',
            'CodingSchemeID ' || r.id || ' stands under several names: ' || string_agg(DISTINCT r.scheme, ', ')
        FROM cs_rows r WHERE r.id IS NOT NULL GROUP BY r.id HAVING count(DISTINCT r.scheme) > 1;
    GET DIAGNOSTICS k = ROW_COUNT; n := n + k;
    RETURN QUERY SELECT (n + row_number() OVER (ORDER BY r.rn))::int, 'FATAL ERROR', 'Insert Check', 'Coding Scheme',
            'Row ' || r.rn || ': ' || trim(e.value) || ' in column ' || e.key || ' is no concept of coding scheme ' || r.scheme
        FROM cs_rows r, jsonb_each_text(r.j) e
        WHERE e.key LIKE 'rel:%' AND trim(e.value) <> ''
          AND NOT EXISTS (SELECT 1 FROM cs_rows o WHERE o.scheme = r.scheme AND o.code = trim(e.value))
          AND NOT EXISTS (SELECT 1 FROM concept c WHERE c.codingSchemeName = r.scheme AND c.conceptCode = trim(e.value));
    GET DIAGNOSTICS k = ROW_COUNT; n := n + k;
    IF n > 0 THEN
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
    END LOOP;
END $$;
